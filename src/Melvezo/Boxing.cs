namespace Melvezo {
	/// <summary>
	/// Never instantiated: a typed null of Boxing&lt;T&gt; picks the overload that reads a T
	/// (e.g. Deserialize(reader, (Boxing&lt;HashValue128&gt;)null)).
	/// </summary>
	public sealed class Boxing<T> {
		Boxing() {
		}
	}
}
