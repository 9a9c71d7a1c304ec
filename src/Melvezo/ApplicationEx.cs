/*
 * Answers platform and runtime questions from Unity's Application and resolves a writable
 * persistent data folder. Platform flags read Application.platform on each call, while the
 * headless flag and the list of storage paths are computed once and kept in static fields. On
 * first use, PersistentDataPaths asks the internal and external getters. Each of these tries fixed
 * absolute folder paths through GetPersistentDataPath, which creates the folder when its parent
 * exists and keeps it only if it is writable. When neither getter resolves a folder, Unity's own
 * persistentDataPath fills the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Unity의 Application에 대한 static 확장 메서드 컨테이너
    /// </summary>
    public static class ApplicationEx
    {
	    public static bool IsEditor { get { return Application.isEditor; } }
	    public static bool IsWindowsEditor { get { return Application.platform == RuntimePlatform.WindowsEditor; } }
	    public static bool IsMacEditor { get { return Application.platform == RuntimePlatform.OSXEditor; } }
	    public static bool IsWindows { get { return Application.platform == RuntimePlatform.WindowsPlayer; } }
	    public static bool IsAndroid { get { return Application.platform == RuntimePlatform.Android; } }
	    public static bool IsIOS { get { return Application.platform == RuntimePlatform.IPhonePlayer; } }

        #region Cached for performance
        /// <summary>
        /// These return fixed values without consulting the running platform; only IsForAndroid
        /// returns true.
        /// </summary>
        public static bool IsForWindows { get { return false; } }
        public static bool IsForIOS { get { return false; } }
        public static bool IsForAndroid { get { return true; } }
        public static bool IsForWebGL { get { return false; } }
        #endregion
    
        /// <summary>
        /// 현재 에디터 모드인지 여부를 반환합니다.
        /// </summary>
        public static bool IsEditingMode
        {
            get
            {
                return Application.isEditor && !Application.isPlaying;
            }
        }

        public static PlatformKind Platform
        {
            get
            {
                // Editor and player builds of the same OS map to one kind, so WindowsEditor and
                // WindowsPlayer both give Windows; any unlisted platform gives Etc.
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXEditor:
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXDashboardPlayer:
                        return PlatformKind.OSX;

                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:
                        return PlatformKind.Windows;

                    case RuntimePlatform.Android:
                        return PlatformKind.Android;

                    case RuntimePlatform.IPhonePlayer:
                        return PlatformKind.IOS;

                    case RuntimePlatform.WebGLPlayer:
                        return PlatformKind.WebGL;

                    default:
                        return PlatformKind.Etc;
                }
            }
        }

        /// <summary>
        /// 프로젝트 폴더의 전체 경로.
        /// </summary>
        public static string ProjectPath
        {
            get
            {
				string path = Application.dataPath;
                // Strips the trailing "/Assets" by length alone, so a dataPath of
                // /work/Game/Assets yields /work/Game; the suffix itself is not checked.
                return path.Substring(0, path.Length - "/Assets".Length);
            }
        }

        /// <summary>
        /// 응용 프로그램이 Headless(without graphics device) 모드로 실행중인지 여부를 반환합니다.
        /// </summary>
        public static bool IsHeadless
        {
            get
            {
                if (!isHeadless.HasValue)
                {
                    // Evaluated once and cached; the leading space means the flag only matches
                    // after another command-line token, not at the very start.
                    isHeadless = Environment.CommandLine.Contains(" -nographics");
                }
                return isHeadless.Value;
            }
        }

        public static string PersistentDataPath
        {
            get
            {
                // The list always gets at least one entry when built, so this gives the internal
                // path if found, else the external, else Unity's default.
                return PersistentDataPaths.Count > 0 ? PersistentDataPaths[0] : null;
            }
        }

        /// <summary>
        /// Null until IsHeadless is first read.
        /// </summary>
        private static System.Nullable<bool> isHeadless;
        private static List<string> persistentDataPaths;

        private static List<string> PersistentDataPaths
        {
            get
            {
                if (persistentDataPaths == null)
                {
                    persistentDataPaths = new List<string>();

                    string internalPath = PersistentDataPathInternal;
                    if (!internalPath.IsNullOrEmpty())
                    {
                        persistentDataPaths.Add(internalPath);
                    }

                    string externalPath = PersistentDataPathExternal;
                    if (!externalPath.IsNullOrEmpty())
                    {
                        persistentDataPaths.Add(externalPath);
                    }

                    // Fallback keeps the list non-empty when neither probe found a writable
                    // folder.
                    if (persistentDataPaths.Count == 0)
                    {
                        persistentDataPaths.Add(Application.persistentDataPath);
                    }
                }
                return persistentDataPaths;
            }
        }

        public static string PersistentDataPathInternal
        {
            get
            {
                // In the editor or outside play mode the probes are skipped and Unity's path is
                // returned unchanged.
                if (Application.isEditor || !Application.isPlaying)
                {
                    return Application.persistentDataPath;
                }

                // The second candidate is tried only when the first returned null or empty.
                string path = GetPersistentDataPath("storage", "emulated", "0", "Android", "data", Application.bundleIdentifier, "files");
                if (path.IsNullOrEmpty())
                {
                    path = GetPersistentDataPath("data", "data", Application.bundleIdentifier, "files");
                }
                return path;
            }
        }

        public static string PersistentDataPathExternal
        {
            get
            {
                // External storage is never reported in the editor or outside play mode.
                if (Application.isEditor || !Application.isPlaying)
                {
                    return null;
                }

                string path = GetPersistentDataPath("storage", "sdcard0", "Android", "data", Application.bundleIdentifier, "files");
                if (path.IsNullOrEmpty())
                {
                    path = GetPersistentDataPath("storage", "sdcard1", "Android", "data", Application.bundleIdentifier, "files");
                }
                if (path.IsNullOrEmpty())
                {
                    path = GetPersistentDataPath("mnt", "sdcard", "Android", "data", Application.bundleIdentifier, "files");
                }
                return path;
            }
        }

        private static string GetPersistentDataPath(params string[] parts)
        {
            try
            {
                // Joins the parts behind a leading separator, e.g. ("data", "data", id, "files")
                // becomes /data/data/id/files where the separator is '/'.
                string path = System.IO.Path.DirectorySeparatorChar + string.Join("" + System.IO.Path.DirectorySeparatorChar, parts);

                // A missing parent ends the probe without creating anything, so at most the last
                // folder level is created, as a side effect of reading a path property.
                if (!System.IO.Directory.GetParent(path).Exists)
                {
                    return null;
                }

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                // The writability test is delegated to PathEx; a failing folder is logged and
                // rejected.
                if (!PathEx.IsDirectoryWritable(path))
                {
                    Debug.LogWarning("ApplicationEx.GetPersistentDataPath(): Persistent data path not writable: " + path);
                    return null;
                }

                return path;
            }
            catch (Exception e)
            {
                // Any IO or permission exception is logged and turned into null, letting the
                // caller move on to its next candidate.
                Debug.LogException(e);
                return null;
            }
        }
    }
}
