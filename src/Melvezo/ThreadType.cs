namespace Melvezo {
	/// <summary>
	/// ThreadInfo가 스레드마다 기록하는 종류. Unknown is the field default, Unassigned means the
	/// thread never called ThreadInfo.Initialize.
	/// </summary>
	public enum ThreadType {
		Unknown,
		Unassigned,
		Main,
		Dispatcher,
	}
}
