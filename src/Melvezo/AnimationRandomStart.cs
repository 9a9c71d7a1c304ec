/*
 * On each enable, if the Animation plays automatically, moves its default clip's state to a random
 * time between Begin and End, after fitting that range to the clip's length.
 */
using UnityEngine;

namespace Melvezo
{
	[RequireComponent (typeof(Animation))]
	[AddComponentMenu("Melvezo/AnimationRandomStart")]
	public class AnimationRandomStart : MonoBehaviour {	

		public float Begin;
		public float End;

		private Animation anim;

		private void Awake(){
			anim = GetComponent<Animation>();
		}

		private void OnEnable(){

			if(!anim.playAutomatically){
				return;
			}

			AnimationClip clip = anim.clip;

			// Both left at zero selects the whole clip.
			if(Begin == 0.0f && End == 0.0f){
				End = clip.length;
			}

			End = Mathf.Min(End, clip.length);
			Begin = Number.Clamp(0.0f, Begin, End);

			AnimationState state = anim[clip.name];
			if(state == null){
				Debug.LogWarning("AnimationRandomStart.OnEnable(): Can't find the state for clip: " + clip.name);
				return;	
			}
			
			state.time = Random.Range(Begin, End);
		}
	}
}
