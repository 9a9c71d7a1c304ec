namespace Melvezo {
	/// <summary>
	/// Clock이 제공하는 시간의 종류 (Melvezo.Timer.cs의 설명 참고).
	/// </summary>
	public enum ClockType {
		UnityFrameTime,
		UnityFixedFrameTime,
		UnityRealtime,
		DateTime,
	}
}
