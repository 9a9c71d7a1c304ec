/*
 * Tracks one DLC's definition, parsed list and load progress. IsLoaded covers both loaded states,
 * while IsUpToDate holds only for LoadedUpToDate.
 */
namespace Melvezo
{
    public class LoadedDLC
    {
        public DLCDef Def;
        public DLCMetaFile Meta;
        public LoadState State;
        public bool IsLoaded
        {
            get { return State == LoadState.Loaded || State == LoadState.LoadedUpToDate; }
        }
        public bool IsUpToDate
        {
            get { return State == LoadState.LoadedUpToDate; }
        }
        public string SourceWebPath;
        public int TotalSize;

        public enum LoadState
        {
            Failed,
            Loading,
            Loaded,
            LoadedUpToDate,
        }
    }
}
