namespace LodeRunner
{
    /// <summary>
    /// Layer indices used by the editor entities. Background and Place are MapData layers;
    /// EditorMap counts its layers from 1, so Place is also its back layer and Ladder2 its play
    /// layer (MapData layer 1).
    /// </summary>
    public static class Layer
    {
        public const int Background = 0;
        public const int Place = 1;
        public const int Ladder2 = 2;
    }
}
