/*
 * Unity component supplying an event prefix, defaulting to its GameObject's name.
 */
using UnityEngine;


namespace Melvezo
{
    [AddComponentMenu("Melvezo/NGUI/UIEventPrefix")]
    public class UIEventPrefix : MonoBehaviour
    {
        public string EventName;

        public string Prefix
        {
            // Uses the GameObject's name whenever EventName.IsNullOrEmpty() returns true.
            get { return EventName.IsNullOrEmpty() ? name : EventName; }
        }
    }
}
