using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melvezo {
	/// <summary>
	/// A Width x Height grid kept row by row in one list (index = y * Width + x).
	/// In JSON it is {"Width":w,"Height":h,"List":[...]}.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class List2D<T> {
		[JsonProperty("Width")]
		int width;
		[JsonProperty("Height")]
		int height;
		[JsonProperty("List")]
		List<T> list = new List<T>();

		public List2D() {
		}

		public List2D(int width_, int height_) {
			SetSize(width_, height_);
		}

		public int Width { get { return width; } }
		public int Height { get { return height; } }
		public PointI Size { get { return new PointI(width, height); } }
		public int Count { get { return list.Count; } }

		/// <summary>
		/// The cells row by row; the same list the grid uses.
		/// </summary>
		public List<T> RawList { get { return list; } }

		public T this[int index] {
			get { return list[index]; }
			set { list[index] = value; }
		}

		public T this[int x, int y] {
			get { return list[y * width + x]; }
			set { list[y * width + x] = value; }
		}

		public T this[PointI pos] {
			get { return list[pos.y * width + pos.x]; }
			set { list[pos.y * width + pos.x] = value; }
		}

		/// <summary>
		/// Resizes to w x h; every cell becomes default(T).
		/// </summary>
		public void SetSize(int w, int h) {
			if (w < 0 || h < 0)
				throw new ArgumentOutOfRangeException("List2D.SetSize(): " + w + "x" + h);
			width = w;
			height = h;
			list.Clear();
			int count = w * h;
			if (list.Capacity < count)
				list.Capacity = count;
			for (int i = 0; i < count; ++i)
				list.Add(default(T));
		}

		public void SetSize(PointI size) {
			SetSize(size.x, size.y);
		}

		public bool IsInside(int x, int y) {
			return 0 <= x && x < width && 0 <= y && y < height;
		}

		public bool IsInside(PointI pos) {
			return IsInside(pos.x, pos.y);
		}

		public void Fill(T value) {
			for (int i = 0; i < list.Count; ++i)
				list[i] = value;
		}

		/// <summary>
		/// Gives every cell its own new instance of T.
		/// </summary>
		public void FillNew() {
			for (int i = 0; i < list.Count; ++i)
				list[i] = Activator.CreateInstance<T>();
		}

		/// <summary>
		/// Empties the grid (size 0 x 0).
		/// </summary>
		public void Clear() {
			width = 0;
			height = 0;
			list.Clear();
		}

		/// <summary>
		/// Takes the size and cells of src (a shallow copy).
		/// </summary>
		public void CopyFrom(List2D<T> src) {
			width = src.width;
			height = src.height;
			list.Clear();
			list.AddRange(src.list);
		}
	}
}
