/*
 * Turns values into culture-invariant text and back. ToString chooses a format by runtime type.
 * Vector and quaternion components are joined by commas, floats use the round-trip "R" format,
 * other IFormattable values go through the invariant culture, and anything else uses its own
 * ToString. The vector and quaternion parsers share ToFloats, which strips parentheses and spaces
 * from both ends, splits on Separator.COMMA_SEPARATORS and requires exactly the component count.
 * ToType routes by target type to these parsers, Enum.Parse or Convert.ChangeType, and turns any
 * exception into null.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Value to text and back, culture-invariant. Vectors and quaternions are written as their
	/// components separated by commas ("1,2.5,0"); other values by their invariant ToString.
	/// </summary>
	public static class ConvertEx {
		static readonly CultureInfo INV = CultureInfo.InvariantCulture;

		static string F(float v) {
			// The round-trip format means the text parses back to the same float.
			return v.ToString("R", INV);
		}

		public static string ToString(object value) {
			if (value == null)
				return string.Empty;
			if (value is Vector2) {
				var v = (Vector2)value;
				return F(v.x) + "," + F(v.y);
			}
			if (value is Vector3) {
				var v = (Vector3)value;
				return F(v.x) + "," + F(v.y) + "," + F(v.z);
			}
			if (value is Vector4) {
				var v = (Vector4)value;
				return F(v.x) + "," + F(v.y) + "," + F(v.z) + "," + F(v.w);
			}
			if (value is Quaternion) {
				var q = (Quaternion)value;
				return F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w);
			}
			// Tested before IFormattable so that floats get the round-trip format rather than the
			// default one.
			if (value is float)
				return F((float)value);
			var formattable = value as IFormattable;
			if (formattable != null)
				return formattable.ToString(null, INV);
			return value.ToString();
		}

		static float[] ToFloats(string str, int count) {
			// Surrounding parentheses and spaces are dropped, so "(1, 2.5)" and "1,2.5" both split
			// into two parts.
			var parts = str.Trim('(', ')', ' ').Split(Separator.COMMA_SEPARATORS);
			if (parts.Length != count)
				throw new FormatException("ConvertEx: expected " + count + " components: " + str);
			var ret = new float[count];
			for (int i = 0; i < count; ++i)
				ret[i] = float.Parse(parts[i].Trim(), NumberStyles.Float, INV);
			return ret;
		}

		public static Vector2 ToVector2(string str) {
			var f = ToFloats(str, 2);
			return new Vector2(f[0], f[1]);
		}

		public static Vector3 ToVector3(string str) {
			var f = ToFloats(str, 3);
			return new Vector3(f[0], f[1], f[2]);
		}

		public static Vector4 ToVector4(string str) {
			var f = ToFloats(str, 4);
			return new Vector4(f[0], f[1], f[2], f[3]);
		}

		public static Quaternion ToQuaternion(string str) {
			var f = ToFloats(str, 4);
			return new Quaternion(f[0], f[1], f[2], f[3]);
		}

		/// <summary>
		/// Text to a value of the type; null if the text does not convert.
		/// </summary>
		public static object ToType(Type type, string str) {
			try {
				if (type == typeof(string))
					return str;
				if (type == typeof(Vector2))
					return ToVector2(str);
				if (type == typeof(Vector3))
					return ToVector3(str);
				if (type == typeof(Vector4))
					return ToVector4(str);
				if (type == typeof(Quaternion))
					return ToQuaternion(str);
				if (type.IsEnum)
					return Enum.Parse(type, str);
				return Convert.ChangeType(str, type, INV);
			} catch (Exception) {
				return null;
			}
		}
	}
}
