namespace Melvezo {
	/// <summary>
	/// Win32.ShowWindow의 nCmdShow 값 (SW_HIDE, SW_SHOW).
	/// </summary>
	public enum ShowWindowEnum {
		Hide = Win32.SW_HIDE,
		Show = Win32.SW_SHOW,
	}
}
