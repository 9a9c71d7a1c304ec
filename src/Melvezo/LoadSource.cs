namespace Melvezo {
	/// <summary>
	/// Where loaded data came from. None means the load failed.
	/// </summary>
	public enum LoadSource {
		None,
		Web,			// downloaded now
		LatestCache,	// local copy, checked to be as new as the server's
		OfflineCache,	// local copy used because the server could not be reached
	}
}
