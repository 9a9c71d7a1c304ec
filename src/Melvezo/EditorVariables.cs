/*
 * Exposes editor session state as static properties, each of which returns a fixed value: false
 * for the two flags, DateTime.MinValue for the three timestamps, and an empty string for the scene
 * and method names. The timestamp setters accept a value and discard it, so reading a timestamp
 * back after a write still gives DateTime.MinValue. Callers therefore always see
 * IsEditorModuleEnvironment and WatchRuntimeAssemblySource as false.
 */
namespace Melvezo
{
    public class EditorVariables
    {
        public static bool IsEditorModuleEnvironment
        {
            get { return false; }
        }

        public static System.DateTime CompileStartTime
        {
            get
            {
                return System.DateTime.MinValue;
            }

            set
            {
            }
        }

        public static System.DateTime CompileEndTime
        {
            get
            {
                return System.DateTime.MinValue;
            }

            set
            {
            }
        }

        public static System.DateTime ReadyBeginTime
        {
            get
            {
                return System.DateTime.MinValue;
            }

            set
            {
            }
        }

        /// <summary>
        /// Returns string.Empty, so callers always get an empty scene name.
        /// </summary>
        public static string SceneToReturn
        {
            get
            {
                return string.Empty;
            }
        }

        private const string PREFNAME_SCRIPT_REBUILD_COMPILE_START_TIME = "ScriptRebuild_CompileStartTime";
        private const string PREFNAME_SCRIPT_REBUILD_COMPILE_END_TIME = "ScriptRebuild_CompileEndTime";
        private const string PREFNAME_PLAYMODE_READY_BEGIN_TIME = "PlayMode_ReadyBeginTime";
        private const string PREFNAME_PLAYMODE_SCENE_TO_RETURN = "PlayMode_SceneToReturn";
        private const string PREFNAME_WATCH_RUNTIME_ASSEMBLY_SOURCE = "WatchRuntimeAssemblySource";
        private const string PREFNAME_RESERVED_METHOD_AFTER_RELOAD = "ReservedMethodAfterReload";

        public static bool WatchRuntimeAssemblySource
        {
            get { return false; }
        }

        public static string ReservedMethodAfterReload
        {
            get { return string.Empty; }
        }
    }
}
