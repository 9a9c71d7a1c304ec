/*
 * Reads and writes a DLC's List.txt, a whitespace-separated run of hash, size and path triples, as
 * ContentFile entries. Each entry's FullPath is resolved against the DLC's base path. Parse fills
 * Files from text, and ProduceContent writes Files back in the same order and format.
 */
using System.Collections.Generic;
using System.Text;
namespace Melvezo
{
    public class DLCMetaFile
    {
        public DLCDef Def;
        public const string FILENAME = "List.txt";
        private static readonly char[] LIST_SEPARATORS = { '\r', '\n', ' ', '\t' };
        public class ContentFile
        {
            public string Path;
            public string FullPath;
            public int Size;
            public string Hash;
        }
        public List<ContentFile> Files = new List<ContentFile>();

        public DLCMetaFile(DLCDef def)
        {
            Def = def;
        }
        public string Path { get { return UnityPath.Combine(Def.Path, FILENAME); } }
        /// <summary>
        /// Needs a token count divisible by three and leaves Files untouched otherwise. An entry
        /// whose size is not a number is logged and skipped, but Parse still returns true. For
        /// example, "ab12 512 x/y" gives Hash ab12, Size 512, Path x/y. Hashes and paths cannot
        /// contain whitespace, because every space, tab or line break splits tokens.
        /// </summary>
        public bool Parse(string content)
        {
            if (content.IsNullOrEmpty())
                return false;
            string[] strFiles = content.Split(LIST_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);
            if (strFiles.Length%3 != 0)
            {
                UnityEngine.Debug.LogError("DLCMetaFile.Parse(): List content is invalid.");
                UnityEngine.Debug.LogError(content);
                return false;
            }

            int fileCount = strFiles.Length/3;
            Files.Clear();
            for (int i = 0; i < fileCount; ++i)
            {
                long size;
                if (!long.TryParse(strFiles[i*3 + 1], out size))
                {
                    UnityEngine.Debug.LogError("DLCMetaFile.Parse(): Failed to parse file size.");
                    UnityEngine.Debug.LogError(strFiles[i * 3 + 2] + " / " + strFiles[i * 3 + 1] + " / " + strFiles[i * 3 ]);
                    continue;
                }
                var file = new ContentFile();
                file.Path = strFiles[i * 3 + 2];
                file.FullPath = UnityPath.Combine(Def.Path, file.Path);
                file.Size = (int)size;
                file.Hash = strFiles[i * 3 + 0];
                Files.Add(file);
            }
            return true;
        }
        public string ProduceContent()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Files.Count; ++i)
            {
                ContentFile file = Files[i];
                // Size is right-aligned in a 12-wide field, so hash ab12 and size 512 print as
                // ab12, nine spaces, then 512. An int prints in at most 11 characters, so at least
                // one space always separates it from the hash.
                sb.AppendFormat("{0}{1,12} {2}\r\n", file.Hash, file.Size, file.Path);
            }
            return sb.ToString();
        }
    }
}
