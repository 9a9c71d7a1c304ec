/*
 * The three outcomes a stage can be in: playing, cleared or failed.
 */
namespace LodeRunner
{
    public enum StageState
    {
        Playing,
        Cleared,
        Failed,
    }
}
