/*
 * Once enabled, looks up the text for Id through I17N and writes it to TargetLabel. If either the
 * label or Id is unset, it logs the object's path and leaves the label unchanged.
 */
using UnityEngine;
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
	public class UILocalize : MonoBehaviour
	{
		public UILabel TargetLabel;
		public string Id;
		
		[UnityHandler]
		void OnEnable() {
			if (!TargetLabel) {
				Debug.LogFormat ("UILocalize: TargetLabel is not set. {0}", transform.GetFullName());
				return;
			}
			if (string.IsNullOrEmpty(Id)) {
				Debug.LogFormat ("UILocalize: Id is not set. {0}", transform.GetFullName());
				return;
			}
			TargetLabel.text = I17N.GetText (Id);
			TargetLabel.UpdateNGUIText ();
			TargetLabel.MarkAsChanged ();
			TargetLabel.Update();
		}

	}
}
