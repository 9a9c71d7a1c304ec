/*
 * Extension predicates on MoveDirection, plus conversions that reduce a diagonal to one of its
 * axis components.
 */
using Melvezo;

namespace LodeRunner
{
    public static class MoveDirectionUtil
    {
        public static bool IsHorizontal(this MoveDirection d)
        {
            return d == MoveDirection.Left || d == MoveDirection.Right;
        }

        public static bool IsVertical(this MoveDirection d)
        {
            return d == MoveDirection.Up || d == MoveDirection.Down;
        }

        /// <summary>
        /// Only the four named diagonals return true.
        /// </summary>
        public static bool IsDiagonal(this MoveDirection d)
        {
            return d == MoveDirection.LeftUp || d == MoveDirection.LeftDown || d == MoveDirection.RightUp || d == MoveDirection.RightDown;
        }

        public static bool IsLeftDiagonal(this MoveDirection d)
        {
            return d == MoveDirection.LeftUp || d == MoveDirection.LeftDown;
        }

        public static bool IsUpDiagonal(this MoveDirection d)
        {
            return d == MoveDirection.LeftUp || d == MoveDirection.RightUp;
        }

		public static MoveDirection ToHorizontal(this MoveDirection d)
		{
			// Non-diagonal directions come back unchanged, so ToHorizontal(Up) is Up. LeftDown
			// gives Left here and Down in ToVertical.
			return !d.IsDiagonal() ? d : (d.IsLeftDiagonal() ? MoveDirection.Left : MoveDirection.Right);
		}

		public static MoveDirection ToVertical(this MoveDirection d)
		{
			return !d.IsDiagonal() ? d : (d.IsUpDiagonal() ? MoveDirection.Up : MoveDirection.Down);
		}
    }
}
