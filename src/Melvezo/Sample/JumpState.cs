/*
 * A sample part for the Jump state. It logs the context's string on setup and on BeginState, and
 * its IEnumerator Updating handler yields null ten times and then requests a switch to Stop.
 */
using Melvezo;
using System.Collections;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Melvezo.Sample
{
    public class JumpState : FormalFSMPart<SampleFSM>
    {
        protected override bool OnSetup()
        {
            Debug.Log("JumpState.OnSetup(): " + Context.stringValue);
            return true;
        }

        protected override void OnCleanup() { }

        [FSM]
        private void Jump(BeginState e)
        {
            Debug.Log("JumpState.Jump(): BeginState: " + Context.stringValue);
        }

        [FSM]
        private IEnumerator Jump(Updating e)
        {
            for (int i = 0; i < 10; ++i)
                yield return null;

            Fsm.SwitchTo("Stop");
        }
    }

}
