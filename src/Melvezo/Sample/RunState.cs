/*
 * A sample part for the Run state. BeginState resets a frame counter, each Updating advances it
 * and requests Stop at the limit, and an F10 key handler acts only in Stop and requests Jump.
 */
using Melvezo;
using UnityEngine;

namespace Melvezo.Sample
{
    public class RunState : FSMPart<int>
    {
        private int frameCount;
        private int limit;

        protected override bool OnSetup(int value)
        {
            limit = value;
            // Returning false makes Setup call OnCleanup and Uninject instead of registering;
            // limit is still stored first.
            return false;       // for test
        }

        protected override void OnCleanup()
        {
            Debug.Log("RunState.OnCleanup(): Called.");
        }

        [FSM]
        private void Run(BeginState e)
        {
            Debug.Log("RunState.Run(): BeginState");

            frameCount = 0;
        }

        [FSM]
        private void Run(Updating e)
        {
            // With limit 30, the 30th Updating call after BeginState requests Stop.
            if (++frameCount >= limit)
            {
                Fsm.SwitchTo("Stop");
            }
        }

        [FSM(ForAllState = true)]
        [Handler(KeyCode.F10)]
        private void Key_F10(InputModule.KeyDowned msg)
        {
            if (Fsm.CurrentStateName != "Stop")
                return;

            Debug.Log("SampleFSM.Stop(): F10 Downed. Switch To [Run] State.");
            Fsm.SwitchTo("Jump");
        }
    }

}
