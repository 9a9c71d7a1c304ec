using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Melvezo {
	/// <summary>
	/// Sequential JSON writing helpers.
	/// </summary>
	public static class JsonWriterExtMethod {
		public static void WriteProperty(this JsonWriter w, string name, string value) {
			w.WritePropertyName(name);
			w.WriteValue(value);
		}

		public static void WriteProperty(this JsonWriter w, string name, int value) {
			w.WritePropertyName(name);
			w.WriteValue(value);
		}

		public static void WriteProperty(this JsonWriter w, string name, long value) {
			w.WritePropertyName(name);
			w.WriteValue(value);
		}

		public static void WriteProperty(this JsonWriter w, string name, bool value) {
			w.WritePropertyName(name);
			w.WriteValue(value);
		}
	}

	/// <summary>
	/// Sequential JSON reading helpers. The reader always stands on the next token to take: after
	/// ReadStartObject it is on the first property name, after a property is read it is on the
	/// token after the value.
	/// ReadProperty takes the property only if it is the next one (else the default is given and
	/// nothing is consumed); ScanProperty skips other properties until it finds the name or the
	/// end of the object.
	/// </summary>
	public static class JsonReaderExtMethod {
		static void Expect(JsonReader r, JsonToken token) {
			if (r.TokenType != token)
				throw new JsonReaderException("Expected " + token + " but " + r.TokenType + " at " + r.Path);
		}

		public static void ReadStartObject(this JsonReader r) {
			Expect(r, JsonToken.StartObject);
			r.Read();
		}

		/// <summary>
		/// Skips properties not read yet, then takes the end of the object.
		/// </summary>
		public static void ReadEndObject(this JsonReader r) {
			while (r.TokenType == JsonToken.PropertyName)
				SkipProperty(r);
			Expect(r, JsonToken.EndObject);
			r.Read();
		}

		public static void ReadProperty<T>(this JsonReader r, string name, out T value) {
			ReadProperty(r, name, out value, default(T));
		}

		public static void ReadProperty<T>(this JsonReader r, string name, out T value, T defaultValue) {
			if (r.TokenType != JsonToken.PropertyName || (string)r.Value != name) {
				value = defaultValue;
				return;
			}
			r.Read();
			value = ReadValue(r, defaultValue);
		}

		public static void ScanProperty<T>(this JsonReader r, string name, out T value) {
			if (!ScanProperty(r, name)) {
				value = default(T);
				return;
			}
			value = ReadValue(r, default(T));
		}

		/// <summary>
		/// Skips to the property and takes its name, leaving the reader on its value; false (at
		/// the end of the object) when there is no such property.
		/// </summary>
		public static bool ScanProperty(this JsonReader r, string name) {
			while (r.TokenType == JsonToken.PropertyName) {
				if ((string)r.Value == name) {
					r.Read();
					return true;
				}
				SkipProperty(r);
			}
			return false;
		}

		public static string ReadPropertyName(this JsonReader r) {
			Expect(r, JsonToken.PropertyName);
			var name = (string)r.Value;
			r.Read();
			return name;
		}

		public static void BeginArray(this JsonReader r) {
			Expect(r, JsonToken.StartArray);
			r.Read();
		}

		/// <summary>
		/// True (and taken) at the end of the array.
		/// </summary>
		public static bool EndArray(this JsonReader r) {
			if (r.TokenType != JsonToken.EndArray)
				return false;
			r.Read();
			return true;
		}

		public static void BeginObject(this JsonReader r) {
			Expect(r, JsonToken.StartObject);
			r.Read();
		}

		/// <summary>
		/// True (and taken) at the end of the object.
		/// </summary>
		public static bool EndObject(this JsonReader r) {
			if (r.TokenType != JsonToken.EndObject)
				return false;
			r.Read();
			return true;
		}

		static void SkipProperty(JsonReader r) {
			r.Read();		// onto the value
			r.Skip();		// onto the value's last token
			r.Read();
		}

		/// <summary>
		/// Converts the value token and steps past it. A null or a container value gives
		/// defaultValue.
		/// </summary>
		static T ReadValue<T>(JsonReader r, T defaultValue) {
			object raw = r.Value;
			bool primitive = r.TokenType != JsonToken.StartObject && r.TokenType != JsonToken.StartArray;
			r.Skip();
			r.Read();
			if (!primitive || raw == null)
				return defaultValue;

			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type.IsInstanceOfType(raw))
				return (T)raw;
			if (type.IsEnum) {
				if (raw is string)
					return (T)Enum.Parse(type, (string)raw);
				return (T)Enum.ToObject(type, Convert.ToInt64(raw, CultureInfo.InvariantCulture));
			}
			return (T)Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
		}
	}
}
