namespace Melvezo
{
    /// <summary>
    ///  This setting will provide dll for MMO RuntimeAssembly and Server RuntimeScript
    /// </summary>
    public class RuntimeScriptDllSetting : DllBuilderSetting
    {
        /// <summary>
        /// The path is asset-relative. The output dll goes to ".Build/RuntimeScript.dll" inside the
        /// source folder.
        /// </summary>
        public RuntimeScriptDllSetting(string rtScriptPath)
        {
            var fullPath = UnityPath.AssetToFullPath(rtScriptPath);
            AddSourceFolder(fullPath);

            // Target dll
            string dll = UnityPath.PlatformCombine(fullPath, ".Build/RuntimeScript.dll");
            SetOutputPath(dll);
        }
    }
}
