using DG.Tweening;

namespace Melvezo {
	/// <summary>
	/// DOTween 트윈이 끝나면 발생하는 시그널. The tween's own onComplete callback still runs
	/// first; a tween killed before it completes never triggers the signal.
	/// </summary>
	public class ChoreSignalTweenCompletion : ChoreSignal {
		private Tweener tween;
		private TweenCallback prevOnComplete;
		private TweenCallback onComplete;

		//--------------------------------------------------------------------------------------
		public ChoreSignalTweenCompletion(Tweener tween_) {
			IsSharable = true;
			tween = tween_;
			prevOnComplete = tween.onComplete;
			onComplete = OnComplete;
			tween.onComplete = onComplete;
		}

		//--------------------------------------------------------------------------------------
		public override void Cancel() {
			// Gives the tween its own callback back, so a cancelled signal is not triggered later.
			if(tween != null && tween.onComplete == onComplete) {
				tween.onComplete = prevOnComplete;
			}
			base.Cancel();
		}

		private void OnComplete() {
			if(prevOnComplete != null) {
				prevOnComplete();
			}
			Trigger();
		}
	}
}
