namespace Melvezo {
	/// <summary>
	/// A non-null object that stands for "none", usable as a dictionary key.
	/// </summary>
	public sealed class Null {
		public static readonly Null Value = new Null();

		Null() {
		}

		public override string ToString() {
			return "Null";
		}
	}
}
