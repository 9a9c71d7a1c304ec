using System;
using System.Collections.Generic;
using System.Text;

namespace Melvezo {
	/// <summary>
	/// Key/value pairs in one line, as in a URL query: "key=value&amp;key=value", keys and values
	/// escaped with Uri.EscapeDataString. Keys keep the order they were first set in.
	/// </summary>
	public class KeyValueLine {
		readonly List<string> keys = new List<string>();
		readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public KeyValueLine() {
		}

		/// <summary>
		/// Parses a line; a pair without '=' gets an empty value.
		/// </summary>
		public KeyValueLine(string line) {
			if (string.IsNullOrEmpty(line))
				return;
			foreach (var pair in line.Split('&')) {
				if (pair.Length == 0)
					continue;
				int eq = pair.IndexOf('=');
				string key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
				string value = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1));
				this[key] = value;
			}
		}

		/// <summary>
		/// The value, or null when the key is not there.
		/// </summary>
		public string this[string key] {
			get {
				string value;
				return values.TryGetValue(key, out value) ? value : null;
			}
			set {
				if (!values.ContainsKey(key))
					keys.Add(key);
				values[key] = value ?? string.Empty;
			}
		}

		/// <summary>
		/// The value parsed as an enum name, or defaultValue.
		/// </summary>
		public T GetEnum<T>(string key, T defaultValue) where T : struct {
			T result;
			return StringConv.TryParseEnum(this[key], out result) ? result : defaultValue;
		}

		public override string ToString() {
			var sb = new StringBuilder();
			foreach (var key in keys) {
				if (sb.Length > 0)
					sb.Append('&');
				sb.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(values[key]));
			}
			return sb.ToString();
		}
	}
}
