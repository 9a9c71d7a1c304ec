/*
 * Once registered, the module clears the UI root's children when running headless. It also logs an
 * incrementing counter each time its tracker reports a period over. Further log lines record the
 * arrival of the Awaked, Started and Quitting messages and the moment the module is being
 * unregistered.
 */
using System;
using UnityEngine;

namespace Melvezo
{
    public class ProtoServerModule : Module
    {
        [SceneObject("UIRoot")] GameObject uiRoot;

        TimeTracker tracker = TimeTracker.Create(5.0f, ClockType.DateTime);

        int seq = 0;

        public override void OnRegistered()
        {
            // Headless mode의 경우 UI를 삭제합니다.
            if (ApplicationEx.IsHeadless) uiRoot.transform.ClearChildren();
        }

        public override void Update()
        {
            // seq++ logs the value before incrementing it, so the first periodic line reads 0.
            if (tracker.IsPeriodOver)
                Debug.Log("Periodic Text: " + seq++);
        }

        public override void OnUnregistering()
        {
            Debug.Log("ProtoServerModule.OnUnregistering(): ");
        }

        [Handler]
        void Handler(InitialExecution.Awaked msg)
        {
            Debug.Log("ProtoServerModule.Handler(Awaked): ");
        }

        [Handler]
        void Handler(InitialExecution.Started msg)
        {
            Debug.Log("ProtoServerModule.Handler(Started): ");
        }

        [Handler]
        void Handler(InitialExecution.Quitting msg)
        {
            Debug.Log("ProtoServerModule.Handler(Quitting): ");
        }
    }
}
