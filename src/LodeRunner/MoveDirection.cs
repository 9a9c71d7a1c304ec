/*
 * Eight move directions: four straight ones, then four diagonal ones.
 */
namespace LodeRunner
{
    public enum MoveDirection
    {
        Left,
        Right,
        Up,
        Down,
        LeftUp,
        LeftDown,
        RightUp,
        RightDown,
    }
}
