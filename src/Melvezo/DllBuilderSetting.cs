/*
 * Collects the settings for building an assembly from source: the output options, source folders
 * and files, reference paths and preprocessor defines. SetOutputPath, AddSourceFolder,
 * AddSourceFile and AddReference pass their argument through UnityPath before storing it, while
 * AddDefine stores the symbol exactly as given. The lists start empty, and because List.Add
 * accepts repeats, adding the same entry twice keeps both copies.
 */
namespace Melvezo
{
    public class DllBuilderSetting
    {
        public bool GenerateInMemory;
        public bool IncludeDebugInfomation;
        public bool UseUnsafeCode;
        public string OutputPath;

        public System.Collections.Generic.List<string> SourceFolders 
            = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.List<string> SourceFiles
            = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.List<string> References
            = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.List<string> Defines
            = new System.Collections.Generic.List<string>();


        public void SetOutputPath(string outputPath)
        {
            OutputPath = UnityPath.PlatformSeperator(outputPath);
        }

        public void AddSourceFolder(string sourceFolder)
        {
            SourceFolders.Add(UnityPath.PlatformSeperator(sourceFolder));
        }

        public void AddSourceFile(string sourceFile)
        {
            SourceFiles.Add(UnityPath.PlatformSeperator(sourceFile));
        }

        public void AddReference(string referencePath)
        {
            References.Add(UnityPath.PlatformSeperator(referencePath));
        }

        public void AddReferenceInUnity(string referencePath)
        {
            UnityEngine.Debug.LogWarning("DllBuilderSetting.AddReferenceInUnity(): Should only be called in Editor");
        }


        public void AddReferenceInProject(string referencePath)
        {
            // The given path is resolved against Application.dataPath by combining the two through
            // UnityPath.
            References.Add(UnityPath.PlatformCombine(UnityEngine.Application.dataPath, referencePath));
        }

        public void AddReferenceInLibrary(string referencePath)
        {
            // Steps one level up from Application.dataPath into the neighbouring Library folder.
            // Path.Combine keeps the "../" segment as written and does not normalise it.
            var library = System.IO.Path.Combine(UnityEngine.Application.dataPath, "../Library");
            References.Add(UnityPath.PlatformCombine(library, referencePath));
        }

        public void AddAllDomainReferences()
        {
        }

        public void AddDefine(string define)
        {
            Defines.Add(define);
        }
    }
}
