// Stand-in for the WindowsInput key reader: reads key state from the engine stand-in's Input.
using UnityEngine;

namespace WindowsInput
{
    public static class WinInput
    {
        public static bool GetKey(KeyCode key) { return Input.GetKey(key); }
    }
}
