namespace Melvezo {
	/// <summary>
	/// Data kept on the device between runs. StorageModule loads it on registration (falling back
	/// to MakeDefault) and saves it.
	/// </summary>
	public abstract class LocalStorage {
		/// <summary>
		/// Reads the saved data; false when there is none or it cannot be read.
		/// </summary>
		public abstract bool Load();

		public abstract void Save();

		public abstract void MakeDefault();
	}
}
