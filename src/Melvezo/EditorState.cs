namespace Melvezo {
	/// <summary>
	/// 에디터 플레이 상태. Outside the editor it is always None.
	/// </summary>
	public enum EditorState {
		None,
		Playing,
		Paused,
	}
}
