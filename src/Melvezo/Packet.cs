using System;
using System.IO;

namespace Melvezo {
	/// <summary>
	/// A pooled byte buffer for one channel message. Writer appends to it (Length grows);
	/// SetLength sizes it for a body that is read straight into Buffer, and Reader then reads it
	/// from the start. On the wire it follows a 4-byte little-endian length header (HeaderData).
	/// </summary>
	public class Packet {
		const int HEADER_SIZE = 4;

		readonly MemoryStream stream;

		public BinaryWriter Writer { get; private set; }
		public BinaryReader Reader { get; private set; }

		public byte[] HeaderData { get; private set; }

		public Packet(int capacity) {
			stream = new MemoryStream(Math.Max(capacity, 0));
			Writer = new BinaryWriter(stream);
			Reader = new BinaryReader(stream);
			HeaderData = new byte[HEADER_SIZE];
		}

		public int Capacity { get { return stream.Capacity; } }
		public long Length { get { return stream.Length; } }

		/// <summary>
		/// The underlying array; valid up to Length.
		/// </summary>
		public byte[] Buffer { get { return stream.GetBuffer(); } }

		public void SetHeader(int length) {
			HeaderData[0] = (byte)length;
			HeaderData[1] = (byte)(length >> 8);
			HeaderData[2] = (byte)(length >> 16);
			HeaderData[3] = (byte)(length >> 24);
		}

		/// <summary>
		/// Sizes the packet to length bytes and moves back to the start.
		/// </summary>
		public void SetLength(int length) {
			stream.SetLength(length);
			stream.Position = 0;
		}

		/// <summary>
		/// Empties the packet for reuse (capacity kept).
		/// </summary>
		public void Reset() {
			stream.SetLength(0);
			stream.Position = 0;
		}

		public void Close() {
			Writer.Dispose();
			Reader.Dispose();
			stream.Dispose();
		}
	}
}
