/*
 * Wraps an NGUI tweener as a sharable chore signal. The tweener's finish event calls Trigger once,
 * as a one-shot delegate. Cancel removes that delegate before the base cancel runs.
 */
using UnityEngine;


namespace Melvezo
{
    public class ChoreSignalTweening : ChoreSignal
    {
        private UITweener tweener;


        //--------------------------------------------------------------------------------------
        public ChoreSignalTweening(UITweener tweener_)
        {
            IsSharable = true;
            this.tweener = tweener_;
            EventDelegate.Add(tweener.onFinished, Trigger, true);
        }


        //--------------------------------------------------------------------------------------
        public override void Cancel()
        {
            EventDelegate.Remove(tweener.onFinished, Trigger);
            base.Cancel();
        }
    }
}
