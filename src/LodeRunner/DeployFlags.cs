namespace LodeRunner
{
    /// <summary>
    /// Meanings of the tk2d tile flags stored with a deployed cell.
    /// </summary>
    public static class DeployFlags
    {
        /// <summary>
        /// The flip-x bit (0x01000000): the guard starts facing right, as the runner start does.
        /// </summary>
        public const tk2dTileFlags GuardRight = (tk2dTileFlags)0x01000000;
    }
}
