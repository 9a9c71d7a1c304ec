using System.IO;

namespace Melvezo {
	/// <summary>
	/// File helpers: writes create the folder first; a missing file is not an error.
	/// </summary>
	public static class FileEx {
		public static void WriteAllBytes(string path, byte[] bytes) {
			PathEx.AssurePath(path);
			File.WriteAllBytes(path, bytes);
		}

		public static void WriteAllText(string path, string text) {
			PathEx.AssurePath(path);
			File.WriteAllText(path, text);
		}

		/// <summary>
		/// Deletes the file if it exists.
		/// </summary>
		public static void Delete(string path) {
			if (File.Exists(path))
				File.Delete(path);
		}

		/// <summary>
		/// The lines of the file, or null if it does not exist.
		/// </summary>
		public static string[] ReadAllLines(string path) {
			if (!File.Exists(path))
				return null;
			return File.ReadAllLines(path);
		}
	}
}
