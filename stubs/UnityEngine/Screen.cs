// Stand-in for the engine's Screen, SystemInfo and Profiler: the player window's size, this machine's facts, memory figures.
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        // The window size the player runs at (no window is shown); SetResolution changes it.
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        // The display's DPI, 0 when the device does not report one (there is no display here).
        public static float dpi { get { return 0f; } }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class SystemInfo
    {
        public static string deviceName { get { return Environment.MachineName; } }
        public static string operatingSystem { get { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }

        // Stable per machine and user: a hash of the machine and user names.
        public static string deviceUniqueIdentifier
        {
            get
            {
                byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Sampling only shows in the engine's profiler window; there is none.
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }

        public static uint GetMonoUsedSize() { return (uint)Math.Min(GC.GetTotalMemory(false), uint.MaxValue); }
        public static uint GetMonoHeapSize() { return (uint)Math.Min(GC.GetGCMemoryInfo().HeapSizeBytes, uint.MaxValue); }
        public static uint GetTotalAllocatedMemory() { return (uint)Math.Min(GC.GetTotalMemory(false), uint.MaxValue); }
        public static uint GetTotalReservedMemory() { return (uint)Math.Min(GC.GetGCMemoryInfo().TotalCommittedBytes, uint.MaxValue); }
        // Engine objects here hold no native memory.
        public static int GetRuntimeMemorySize(Object o) { return 0; }
    }
}
