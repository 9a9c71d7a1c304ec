/*
 * Runs actions after a delay by wrapping them in a Dpc_Internal message sent through
 * GameSystem.DelayedDispatch; handling that message invokes its stored action. Periodic
 * reservations send the same message again after each run.
 */
using System;
using UnityEngine;

namespace Melvezo
{
    public class DPCModule : Module
    {
        public DPCModule()
        {
        }

        public override void Update()
        {
        }

        [Handler]
        void Handler_Dpc_Internal(Dpc_Internal msg)
        {
            msg.Procedure();
        }

        static public void Reserve(float delay, System.Action procedure)
        {
            Dpc_Internal message = new Dpc_Internal();
            message.Delay = delay;
            message.Procedure = procedure;

            GameSystem.DelayedDispatch(message.Delay, message);
        }

        static public void PeriodicReserve(float period, System.Action procedure)
        {
            Dpc_Internal message = new Dpc_Internal();
            message.Delay = period;
            // The closure captures this same message object, so each run re-queues it with its
            // current Delay, and a period of 2 repeats roughly every 2 seconds.
            message.Procedure = () =>
            {
                procedure();

                GameSystem.DelayedDispatch(message.Delay, message);
            };

            GameSystem.DelayedDispatch(message.Delay, message);
        }

        public class Dpc_Internal : MessageBase
        {
            public float Delay = 0f;
            public Action Procedure;
        }
    }
}
