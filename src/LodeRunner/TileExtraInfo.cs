using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// Extra data of one map cell, saved with the map: the text id of a text or guide plate.
    /// Pos is the logical position (y down).
    /// </summary>
    public class TileExtraInfo
    {
        public int Layer;
        public PointI Pos;
        public string TextId;
    }
}
