// Stand-in for the engine's Application: a desktop player's platform facts, paths set by the host, log events, quit request.
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        OSXDashboardPlayer = 4,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2,
    }

    public enum SystemLanguage
    {
        Chinese = 6,
        English = 10,
        French = 14,
        German = 15,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Spanish = 34,
        Thai = 36,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42,
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Raised by Debug on the main thread only / on every thread.
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>
        /// Fixed value: this stub always reports a Linux player, while Unity reports the platform
        /// it is actually running on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        /// <summary>
        /// Fixed values here; in Unity isEditor is true inside the editor, and isPlaying can be
        /// false there.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static bool isMobilePlatform { get { return false; } }
        public static bool isPlaying { get { return true; } }

        // Set by the host (tests point persistentDataPath at a temporary folder).
        public static string persistentDataPath { get; set; } = AppContext.BaseDirectory;
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string productName { get; set; } = "";
        public static string version { get; set; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
        public static string bundleIdentifier { get; set; } = "";

        public static int targetFrameRate { get; set; } = -1;

        // Set by Quit(); the host ends the run when it sees it.
        public static bool quitRequested { get; internal set; }

        public static NetworkReachability internetReachability
        {
            // Never returns the carrier-data value, which Unity gives on mobile data; any
            // available network interface counts as local area network here.
            get { return NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable; }
        }

        // The language of the user's culture.
        public static SystemLanguage systemLanguage
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                // Only nine languages are mapped, and any other culture gives Unknown, whereas
                // Unity names many more languages, such as Russian.
                switch (culture.TwoLetterISOLanguageName)
                {
                    case "zh": return culture.Name.Contains("Hant") || culture.Name.EndsWith("TW") || culture.Name.EndsWith("HK") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                    case "en": return SystemLanguage.English;
                    case "fr": return SystemLanguage.French;
                    case "de": return SystemLanguage.German;
                    case "it": return SystemLanguage.Italian;
                    case "ja": return SystemLanguage.Japanese;
                    case "ko": return SystemLanguage.Korean;
                    case "es": return SystemLanguage.Spanish;
                    case "th": return SystemLanguage.Thai;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        // No browser in this player: the request is written to the console.
        public static void OpenURL(string url) { Console.WriteLine("[Application] OpenURL " + url); }

        /// <summary>
        /// Unity shuts the player down here; this stub only sets the flag.
        /// </summary>
        public static void Quit() { quitRequested = true; }

        // Nothing is rendered, so the capture is a blank (black) PNG of the screen's size.
        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }
        /// <summary>
        /// The file is written at once, whereas Unity saves the capture at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int scale = Math.Max(superSize, 1);
            WriteBlankPng(filename, Screen.width * scale, Screen.height * scale);
        }

        static void WriteBlankPng(string path, int width, int height)
        {
            var pixels = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 3]; // filter byte 0, then RGB zeros
                for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
            }
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; // bit depth
            header[9] = 2; // truecolour
            using (var f = System.IO.File.Create(path))
            {
                f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                WritePngChunk(f, "IHDR", header);
                WritePngChunk(f, "IDAT", pixels.ToArray());
                WritePngChunk(f, "IEND", new byte[0]);
            }
        }

        static void WritePngChunk(System.IO.Stream s, string type, byte[] data)
        {
            var buf = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
            s.Write(buf);
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            data.CopyTo(body, 4);
            s.Write(body);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf, ~crc);
            s.Write(buf);
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type, bool mainThread)
        {
            if (mainThread)
                logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }
}
