/*
 * Sends Event messages to Unity Analytics as custom events, after tagging the user with the
 * device's unique identifier on registration.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;
using Melvezo;

public class AnalyticsController : Module
{
    public override void OnRegistered()
    {
        Analytics.SetUserId(SystemInfo.deviceUniqueIdentifier);
    }

    [Handler]
    void Handler(Event msg)
    {
        Analytics.CustomEvent(msg.Name, msg.Params);
    }

    public class Event : Melvezo.MessageBase
    {
        public string Name;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public Dictionary<string,object> Params = new Dictionary<string, object>();
    }
}
