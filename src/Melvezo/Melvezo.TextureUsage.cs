/*
 * Takes a snapshot of every texture Unity has loaded at construction time, recording size,
 * dimensions and format, and reports through Debug.Log. Dump lists one snapshot from largest to
 * smallest. Diff compares two snapshots by Id and lists the textures found in only one of them.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;

namespace Melvezo {
	public class TextureUsage {
		public class Item {
			public int Id;
			public string Name;
			public int Width;
			public int Height;
			public int Size;
			public float MegaSize;
			public string Format;

			public string Dump() {
				return string.Format("{0} / {1} / {2} / {3} / {4} / {5:F2}", Id, Name, Width, Height, Format, MegaSize);
			}
		}

		public Dictionary<int, Item>            TextureInfoes = new Dictionary<int, Item>();
		public int                              TotalSize;

		public TextureUsage() {
			var list = Resources.FindObjectsOfTypeAll<Texture>();
			var dummyId = -1;
			for ( int i=0; i<list.Length; ++i ) {
				var texture = list[i];
				var item = new Item();
				// The native pointer is truncated to int, so two textures can share an Id. Each
				// clash gets the next negative id (-1, -2, ...) in scan order, and such ids need
				// not match between snapshots.
				item.Id = (int)texture.GetNativeTexturePtr();
				item.Name = texture.name;
				item.Width = texture.width;
				item.Height = texture.height;
				item.Size = (int)Profiler.GetRuntimeMemorySize(texture);
				// For example, 4,194,304 bytes becomes 4.00.
				item.MegaSize = item.Size / 1024f / 1024f;

				var t2d = texture as Texture2D;
				// Format stays null for textures that are not Texture2D.
				if ( t2d != null ) item.Format = t2d.format.ToString();
				
				TotalSize += item.Size;
				if ( !TextureInfoes.TryAdd( item.Id, item ) ) {
					item.Id = dummyId--;
					if ( !TextureInfoes.TryAdd( item.Id, item ) ) {
						Debug.LogError("TextureUsage.TextureUsage(): "+item.Id);
					}
				}
			}
		}

		public void Dump() {
			var list = TextureInfoes.Values.ToList();
			// The comparison orders the list by Size from largest to smallest.
			list.Sort( (a, b) => b.Size - a.Size );
			
			var sb = new StringBuilder();
			sb.AppendLine(string.Format("Count: {0} / Size: {1:F2}", list.Count, TotalSize/1024f/1024f ));
			for ( int i=0; i<list.Count; ++i ) {
				sb.AppendLine(list[i].Dump());
			}
			Debug.Log(sb.ToString());
		}

		/// <summary>
		/// The header shows this snapshot, rhs and their difference. Textures present in both
		/// snapshots are never listed, even if their size changed.
		/// </summary>
		public void Diff( TextureUsage rhs ) {
			var sb = new StringBuilder();
			var lcount = TextureInfoes.Count;
			var rcount = rhs.TextureInfoes.Count;
			sb.AppendLine(string.Format("Count: {0} / {1} / {2}", lcount, rcount, lcount-rcount));
			var lsize = TotalSize/1024f/1024f;
			var rsize = rhs.TotalSize/1024f/1024f;
			sb.AppendLine(string.Format("Size: {0:F2} / {1:F2} / {2:F3}", lsize, rsize, lsize-rsize));

			sb.AppendLine("LHS: ");
			foreach ( var lpair in TextureInfoes ) {
				var rpair = rhs.TextureInfoes.GetOrDefault(lpair.Key);
				if ( rpair==null ) {
					sb.AppendLine(lpair.Value.Dump());
				}
			}
			sb.AppendLine("RHS: ");
			foreach ( var rpair in rhs.TextureInfoes ) {
				var lpair = TextureInfoes.GetOrDefault(rpair.Key);
				if ( lpair==null ) {
					sb.AppendLine(rpair.Value.Dump());
				}
			}
			Debug.Log(sb.ToString());
		}
	}
}
