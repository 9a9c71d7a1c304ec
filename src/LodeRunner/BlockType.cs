namespace LodeRunner
{
    /// <summary>
    /// What a map cell is for play. Tile.csv names it in its Block column (parsed by name), so the
    /// names must stay as they are. None is the default: an unknown tile or an empty column.
    /// </summary>
    public enum BlockType
    {
        None,
        Space,
        Brick,
        Solid,
        Ladder,
        Bar,
        Hole,
        UDBrick,

        // Special blocks; MapData keeps them in SpecialL1Blocks / SpecialL2Blocks.
        Exit,
        Swapper,
        PortalIn,
        PortalOut,
        UDDoor,
        UDDoorSwitch,
        LRDoor,
        LRDoorSwitch,
        BigGoldSwitch,
        TextPlate,
        GuidePlate,
        Gold,
        SpeedBuff,
        RunnerStart,
        GuardStart,
    }

    public static class BlockTypeUtil
    {
        /// <summary>
        /// Specials that sit in a brick cell: the runner stands on them (Coordinates.IsOnSwitch)
        /// and the map draws a default brick under them.
        /// </summary>
        public static bool IsOverrideBrick(BlockType b)
        {
            switch (b)
            {
                case BlockType.UDDoorSwitch:
                case BlockType.LRDoorSwitch:
                case BlockType.BigGoldSwitch:
                case BlockType.PortalIn:
                case BlockType.PortalOut:
                case BlockType.Swapper:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Id of a block in the id layer; -1 (the empty cell) for None.
        /// </summary>
        public static int ToId(BlockType b)
        {
            return b == BlockType.None ? -1 : (int)b;
        }
    }
}
