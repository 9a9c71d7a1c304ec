using System.IO;
using System.Text;

namespace Melvezo {
	/// <summary>
	/// Length-checked strings: a 7-bit encoded byte length then UTF-8 bytes (the same bytes as
	/// BinaryWriter.Write(string)); the reader refuses a length longer than what is left.
	/// </summary>
	public static class BinaryWriterExtMethod {
		public static void WriteLengthCheckedString(this BinaryWriter writer, string value) {
			var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
			writer.Write7BitEncodedInt(bytes.Length);
			writer.Write(bytes);
		}
	}

	public static class BinaryReaderExtMethod {
		/// <summary>
		/// Bytes left in the stream after the current position.
		/// </summary>
		public static long GetLengthLeft(this BinaryReader reader) {
			var s = reader.BaseStream;
			return s.Length - s.Position;
		}

		public static void ThrowEndOfStream(this BinaryReader reader) {
			throw new EndOfStreamException("Not enough data left: " + reader.GetLengthLeft());
		}

		public static string ReadLengthCheckedString(this BinaryReader reader) {
			int length = reader.Read7BitEncodedInt();
			if (length < 0 || length > reader.GetLengthLeft())
				reader.ThrowEndOfStream();
			return Encoding.UTF8.GetString(reader.ReadBytes(length));
		}
	}
}
