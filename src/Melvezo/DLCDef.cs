/*
 * Pairs a DLC name with the base path that DLCMetaFile combines with List.txt and with each listed
 * file.
 */
namespace Melvezo
{
    public class DLCDef
    {
        public string Name;
        public string Path;
    }
}
