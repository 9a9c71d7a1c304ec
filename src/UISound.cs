/*
 * Plays the named sound through MasterAudio on either the press or the release of a touch,
 * depending on the configured trigger.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using Melvezo;

public class UISound : MonoBehaviour {

	public enum Trigger {
		Press,
		Release
	}
	
	[SerializeField]
	private Trigger trigger;
	[SerializeField]
	private string soundName = "Dpad_Touch";
	
	[UnityHandler]
	void OnPress (bool isPressed)
	{
		if (isPressed && trigger == Trigger.Press || !isPressed && trigger == Trigger.Release) {
			MasterAudio.PlaySound(soundName);
		}
	}
}
