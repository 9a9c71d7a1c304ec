// Stand-in for Vectrosity's VectorLine (with LineType, Joins): a line object that holds its points, colour, width and flags and computes circle points; draws nothing.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
	public enum LineType { Continuous, Discrete, Points }

	public enum Joins { Fill, Weld, None }

	public class VectorLine
	{
		GameObject go;

		public string name;
		public List<Vector3> points3;
		public Texture texture;
		public float lineWidth;
		public LineType lineType;
		public Joins joins;
		public Color color = Color.white;
		public bool active = true;

		/// <summary>Text last set by MakeText, with its position and size (held, not drawn).</summary>
		public string text;
		public Vector3 textPosition;
		public float textSize;

		public VectorLine(string name, List<Vector3> points, Texture texture, float width, LineType lineType, Joins joins = Joins.None)
		{
			this.name = name;
			points3 = points ?? new List<Vector3>();
			this.texture = texture;
			lineWidth = width;
			this.lineType = lineType;
			this.joins = joins;
			go = new GameObject(name);
			go.AddComponent<MeshRenderer>();
			rectTransform = go.transform;
		}

		/// <summary>The transform of the line's own object (which carries its MeshRenderer).</summary>
		public Transform rectTransform { get; private set; }

		public int layer
		{
			get { return go.layer; }
			set { go.layer = value; }
		}

		public void Draw() { }
		public void Draw3D() { }

		/// <summary>Puts the line's points on a circle in the XY plane, as many segments as the points allow.</summary>
		public void MakeCircle(Vector3 origin, float radius)
		{
			int segments = lineType == LineType.Continuous ? points3.Count - 1 : lineType == LineType.Discrete ? points3.Count / 2 : points3.Count;
			if (segments < 1)
				return;
			var ring = new Vector3[segments + 1];
			for (int i = 0; i <= segments; ++i)
			{
				float a = 2f * Mathf.PI * i / segments;
				ring[i] = origin + new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f);
			}
			for (int i = 0; i < segments; ++i)
			{
				switch (lineType)
				{
					case LineType.Continuous: points3[i] = ring[i]; if (i == segments - 1) points3[i + 1] = ring[i + 1]; break;
					case LineType.Discrete: points3[i * 2] = ring[i]; points3[i * 2 + 1] = ring[i + 1]; break;
					default: points3[i] = ring[i]; break;
				}
			}
		}

		/// <summary>Holds the text, position and size; the vector font is not drawn.</summary>
		public void MakeText(string text, Vector3 startPos, float size, bool uppercaseOnly = true)
		{
			this.text = uppercaseOnly && text != null ? text.ToUpperInvariant() : text;
			textPosition = startPos;
			textSize = size;
		}

		/// <summary>Makes and draws a continuous line through the points.</summary>
		public static VectorLine SetLine(Color color, params Vector3[] points)
		{
			var line = new VectorLine("Line", new List<Vector3>(points), null, 1f, LineType.Continuous);
			line.color = color;
			line.Draw();
			return line;
		}

		/// <summary>Destroys the line's object and clears the reference.</summary>
		public static void Destroy(ref VectorLine line)
		{
			if (line == null)
				return;
			if (line.go != null)
				Object.Destroy(line.go);
			line = null;
		}
	}
}
