using System;
using System.IO;

namespace Melvezo {
	/// <summary>
	/// Path helpers.
	/// </summary>
	public static class PathEx {
		/// <summary>
		/// Creates the folder that will hold the file at filePath.
		/// </summary>
		public static void AssurePath(string filePath) {
			string dir = Path.GetDirectoryName(filePath);
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
				Directory.CreateDirectory(dir);
		}

		/// <summary>
		/// dir/prefix0001ext with the first number that names no existing file; creates dir.
		/// </summary>
		public static string AssureUniqueFilePath(string dir, string prefix, string ext) {
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
			for (int i = 1; ; ++i) {
				string path = Path.Combine(dir, prefix + i.ToString("0000") + ext);
				if (!File.Exists(path))
					return path;
			}
		}

		/// <summary>
		/// Backslashes to forward slashes.
		/// </summary>
		public static string UnitySeperator(string path) {
			return path.Replace('\\', '/');
		}

		/// <summary>
		/// The part of fullPath under basePath (no leading slash), or null when fullPath is not
		/// under basePath. Compared case-insensitively, with '/' separators.
		/// </summary>
		public static string ExtractRelativePath(string basePath, string fullPath) {
			string b = UnitySeperator(basePath).TrimEnd('/');
			string f = UnitySeperator(fullPath);
			if (string.Compare(f, b, StringComparison.OrdinalIgnoreCase) == 0)
				return string.Empty;
			if (!f.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase))
				return null;
			return f.Substring(b.Length + 1);
		}

		/// <summary>
		/// True if a file can be created in the folder.
		/// </summary>
		public static bool IsDirectoryWritable(string dir) {
			try {
				string probe = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".tmp");
				File.WriteAllText(probe, string.Empty);
				File.Delete(probe);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Joins URL parts with exactly one '/'.
		/// </summary>
		public static string WebCombine(string url, string path) {
			if (string.IsNullOrEmpty(url))
				return path;
			if (string.IsNullOrEmpty(path))
				return url;
			return url.TrimEnd('/') + "/" + path.TrimStart('/');
		}
	}
}
