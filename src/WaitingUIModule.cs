/*
 * Shows and hides a waiting panel with a message, and the panel's own active state is the only
 * record of whether it is showing. The static entry points find the registered module and return
 * false when it is missing or when the call would repeat the current state.
 */
using Melvezo;

public class WaitingUIModule : Module {
	/// <summary>
	/// Activating or deactivating the panel from anywhere else changes this value too.
	/// </summary>
	private bool IsWaiting {
		get {return panel.gameObject.activeSelf; }
	}
	
	[SceneObject("UIRoot/WaitingPanel")]
	private UIPanel panel;
	[SceneObject("UIRoot/WaitingPanel/MessageLabel")]
	private UILabel messageLabel;
	
	public override void OnRegistered ()
	{
		panel.SetActive(false);

	}
	
	public override void OnUnregistering ()
	{

	}
	
	#region Public static interfaces
	public static bool IsShowing() {
		WaitingUIModule module = GameSystem.FindModule<WaitingUIModule>();
		if (module == null)
			return false;
		return module.IsWaiting;
	}
	
	public static bool Show(string message) {
		WaitingUIModule module = GameSystem.FindModule<WaitingUIModule>();
		if (module == null)
			return false;
		return module.DoShow(message);
	}
	
	public static bool Hide() {
		WaitingUIModule module = GameSystem.FindModule<WaitingUIModule>();
		if (module == null)
			return false;
		return module.DoHide();
	}
	#endregion
	
	/// <summary>
	/// A second Show while waiting logs an error and keeps the first message.
	/// </summary>
	private bool DoShow(string message) {
		if (IsWaiting) {
			UnityEngine.Debug.LogError("WaitingUIModule.DoShow(): Already waiting");
			return false;
		}
		messageLabel.text = message;
		panel.SetActive(true);
		return true;
	}
	
	private bool DoHide() {
		if (!IsWaiting) {
			UnityEngine.Debug.LogError ("WaitingUIModule.DoHide(): Not Waiting");
			return false;
		}
		panel.SetActive(false);
		return true;
	}
}
