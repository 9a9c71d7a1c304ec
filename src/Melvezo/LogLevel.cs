namespace Melvezo {
	/// <summary>
	/// 로그 수준. Logger drops a line whose level is below its OutputLevel.
	/// </summary>
	public enum LogLevel {
		Info,
		Warning,
		Error,
		Critical,
	}

	/// <summary>
	/// 로그가 들어온 곳. Unity marks engine messages so UnityLogOutput does not echo them back.
	/// </summary>
	public enum LogSource {
		DebugSystem,
		Unity,
	}
}
