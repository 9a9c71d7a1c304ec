/*
 * Keeps the separator sets for string.Split as shared read-only arrays, so a call does not build a
 * new array.
 */
namespace Melvezo {
	/// <summary>
	/// Shared separator sets for string.Split.
	/// </summary>
	public static class Separator {
		public static readonly char[] COMMA_SEPARATORS = new char[] { ',' };
		/// <summary>
		/// Both line-break characters are separators, so a CRLF break yields an empty entry unless
		/// empty entries are removed.
		/// </summary>
		public static readonly char[] LINE_SEPARATORS = new char[] { '\r', '\n' };
		public static readonly char[] BAR_SEPARATORS = new char[] { '|' };
		public static readonly char[] DOT_SEPARATORS = new char[] { '.' };
		public static readonly char[] EQUAL_SEPARATORS = new char[] { '=' };
		public static readonly char[] SLASH_SEPARATOR = new char[] { '/' };
	}
}
