using System.Collections;
using UnityEngine;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// InitialExecution과 같은 GameObject에 붙어 프레임의 뒷부분을 GameSystem에 전달합니다.
	/// Update order between two behaviours is not relied on: the fixed step ends on
	/// WaitForFixedUpdate (after every FixedUpdate), LastUpdate runs at the start of LateUpdate
	/// (after every Update, so after GameSystem.Update), and EndFrame/OnDisplaying run on
	/// WaitForEndOfFrame.
	/// </summary>
	[AddComponentMenu("Melvezo/LastExecution")]
	public class LastExecution : MonoBehaviour {
		public float InitialAwakeTime;

		//---------------------------------------------------------------------------------------
		void Start() {
			StartCoroutine(FixedStepRoutine());
			StartCoroutine(EndOfFrameRoutine());
		}

		void LateUpdate() {
			if(!GameSystem.IsInitialized) {
				return;
			}
			GameSystem.LastUpdate();
			GameSystem.LateUpdate();
		}

		//---------------------------------------------------------------------------------------
		IEnumerator FixedStepRoutine() {
			var waitForFixedUpdate = new WaitForFixedUpdate();
			while(true) {
				yield return waitForFixedUpdate;
				if(GameSystem.IsInitialized) {
					GameSystem.EndFixedUpdate();
				}
			}
		}

		IEnumerator EndOfFrameRoutine() {
			var waitForEndOfFrame = new WaitForEndOfFrame();
			while(true) {
				yield return waitForEndOfFrame;
				if(GameSystem.IsInitialized) {
					GameSystem.EndFrame();
					GameSystem.OnDisplaying();
				}
			}
		}
	}
}
