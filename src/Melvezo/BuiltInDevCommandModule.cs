/*
 * Supplies two developer commands in the "Built-in" group, which DevCommandManager finds through
 * their DevCommand attributes. TakeScreenshot uses the project path in the editor or the
 * persistent data path elsewhere. It asks PathEx for a unique file path under a Screenshot
 * subfolder using the "Scr" prefix and ".png" extension, then requests a capture. Outside the
 * editor it also starts TransferChore as a chore to send the file on. PrintBuildInfo logs three
 * build values read from GameSystem.Config.
 */
using System.Collections;
using System.IO;

namespace Melvezo
{
	public class BuiltInDevCommandModule : Module
    {
        public BuiltInDevCommandModule()
            : base()
        {
        }

        [DevCommand("Built-in")]
        private void TakeScreenshot()
        {
            // Path
            var dir = UnityEngine.Application.isEditor ? ApplicationEx.ProjectPath : UnityEngine.Application.persistentDataPath;
            dir = UnityPath.PlatformCombine(dir, "Screenshot");
            var path = PathEx.AssureUniqueFilePath(dir, "Scr", ".png");

            // Take
            UnityEngine.Application.CaptureScreenshot(path);

            // Log
            UnityEngine.Debug.Log("Screenshot taken: " + path);

            // To local machine if we're not in the editor
            if (!UnityEngine.Application.isEditor)
            {
                Chore.Execute(TransferChore, path);
            }
        }

        [DevCommand("Built-in")]
        private void PrintBuildInfo()
        {
            var host = GameSystem.Config["BuildHost"];
			var hostId = GameSystem.Config["BuildHostId"];
            var stamp = GameSystem.Config["BuildTimestamp"];
            UnityEngine.Debug.Log("BuildEnv: " + host + " / " + hostId + " / " + stamp);
        }

		/// <summary>
		/// Runs as a chore that checks every 0.1 seconds until the capture file exists, with no
		/// upper limit on waiting. It then reads the whole file into a SaveFileCall under the
		/// Screenshot category and dispatches it with a null argument.
		/// </summary>
		private IEnumerator TransferChore(string path)
		{
			// Wait for it
			while (!File.Exists(path))
			{
				yield return WaitFor.Seconds(0.1f);
			}

			// Dispatch
			var msg = new DevCommandManager.SaveFileCall();
			msg.Category = "Screenshot";
			msg.Filename = Path.GetFileName(path);
			msg.Data = File.ReadAllBytes(path);
			msg.Dispatch(null);

            // Log
            UnityEngine.Debug.Log("Screenshot transfered: " + msg.Filename);
		}
    }
}
