/*
 * A sample context that drives an FSM<State>: fsm.Setup collects the handler methods on this class
 * and on its part fields, and the public methods feed commands in through fsm.Input. StateStop
 * stores a WalkCommand's duration and switches to Walk, Walk(WalkCommand) adds to that duration,
 * and Walk(Updating) counts it down and switches to Stop at zero.
 */
using Melvezo;
using UnityEngine;
using System;

namespace Melvezo.Sample
{
    public class SampleFSM
    {
        public enum State
        {
            Walk,
            Stop,
            Run,
            Jump,
        }

        public class WalkCommand
        {
            public int Duration;
        }

        public class StopCommand : Singleton<StopCommand> { }

        public string stringValue;

        private int intValue;
        private FSM<State> fsm = new FSM<State>();

        [FSMPart]
        private RunState runState;

        [FSMPart]
        private JumpState jumpState;

        public void Initialize()
        {
            fsm.Setup(this, State.Stop);
        }

        public void InitializeWithPart()
        {
            // RunState derives from FSMPart<int>, not from FormalFSMPartBase, so FSM.Assemble only
            // sets its Fsm. Its Setup has to be called here.
            runState.Setup(30);
            fsm.Setup(this, State.Stop);
        }

        public void Cleanup()
        {
            fsm.Cleanup();
        }

        public void Walk(int frames)
        {
            WalkCommand cmd = new WalkCommand();
            cmd.Duration = frames;

            fsm.Input(cmd);
        }

        public void Input(object e)
        {
            fsm.Input(e);
        }

        public void Stop()
        {
            fsm.Input(StopCommand.Single);
        }

        #region Walk State

        [FSM]
        private void Walk(BeginState e)
        {
            Debug.Log("SampleFSM.Walk(): BeginState");

            stringValue = "Walking";
        }

        [FSM]
        private void Walk(Updating e)
        {
            intValue--;

            // Example: intValue 3 becomes 2, 1 and then 0 over three Updating calls, and the third
            // call requests Stop.
            if (intValue <= 0)
            {
                Debug.Log("--Switch to Stop--");
                // This call is made while Updating is routed, so it only records Stop; Update's
                // CheckNextState performs the switch.
                fsm.SwitchTo(State.Stop);
            }
        }

        [FSM]
        private void Walk(WalkCommand e)
        {
            Debug.Log("SampleFSM.Walk(): WalkCommand received: already working. ");
            intValue += e.Duration;
        }

        /// <summary>
        /// This handler is tagged for both Walk and Stop. In Stop, SwitchTo(Stop) leaves next equal
        /// to current, so CheckNextState makes no transition.
        /// </summary>
        [FSM(State.Walk)]
        [FSM(State.Stop)]
        private void Input(StopCommand e)
        {
            Debug.Log("SampleFSM.Input(): StopCommand");
            fsm.SwitchTo(State.Stop);
        }

        [FSM(ForAllState = true)]
        private void EndState(EndState e)
        {
            Debug.Log("SampleFSM.EndState(): " + fsm.CurrentState);
        }

        #endregion // Walk State

        #region Stop State

        [FSM]
        private void Stop(BeginState e)
        {
            Debug.Log("SampleFSM.Stop(): BeginState");
        }

        [FSM(State.Stop)]
        private void BlaBlaName(Updating e)
        {
        }

        [FSM]
        private void StateStop(WalkCommand e)
        {
            Debug.Log("SampleFSM.Stop(): WalkCommand: " + e.Duration);
            intValue = e.Duration;
            fsm.SwitchTo(State.Walk);
        }

        [FSM]
        private void Stop(InitialExecution.Quitting msg)
        {
            Debug.Log("SampleFSM.Stop(): Quitting");
        }

        [FSM(State.Stop)]
        [Handler(KeyCode.F9)]
        private void Key_F9(InputModule.KeyDowned msg)
        {
            Debug.Log("SampleFSM.Stop(): F9 Downed. Switch To [Run] State.");
            fsm.SwitchTo(State.Run);
        }

        #endregion // Stop State
    }
}
