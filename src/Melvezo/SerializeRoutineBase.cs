namespace Melvezo {
	/// <summary>
	/// Base of the classes that hold wire codecs as static Serialize/Deserialize overloads;
	/// AssemblyCatalog finds them by this base and MessageSerializer.Parse reads their methods.
	/// </summary>
	public abstract class SerializeRoutineBase {
	}
}
