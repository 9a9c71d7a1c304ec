namespace LodeRunner
{
    /// <summary>
    /// MapData layer indices: back (layer 0), fore (the play layer 1) and cover (decoration
    /// layer 2).
    /// </summary>
    public static class C
    {
        public const int BACK_LAYER = 0;
        public const int FORE_LAYER = 1;
        public const int COVER_LAYER = 2;
    }
}
