using System;
using System.IO;

namespace Melvezo {
	/// <summary>
	/// Wire helpers for values the codecs share. A Type goes as its full name (empty for null)
	/// and is looked up in the loaded assemblies on reading.
	/// </summary>
	public static class SerializeHelper {
		public static void Serialize(BinaryWriter writer, Type type) {
			writer.Write(type == null ? string.Empty : type.FullName);
		}

		public static void Deserialize(BinaryReader reader, out Type type) {
			string name = reader.ReadString();
			type = null;
			if (name.Length == 0)
				return;
			type = Type.GetType(name);
			if (type != null)
				return;
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
				type = asm.GetType(name);
				if (type != null)
					return;
			}
		}
	}
}
