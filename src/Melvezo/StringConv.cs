using System;

namespace Melvezo {
	public static class StringConv {
		/// <summary>
		/// Parses an enum by name (case-sensitive) or number; false on failure, never throws.
		/// </summary>
		public static bool TryParseEnum<T>(string str, out T value) where T : struct {
			if (string.IsNullOrEmpty(str)) {
				value = default(T);
				return false;
			}
			return Enum.TryParse<T>(str, false, out value);
		}
	}
}
