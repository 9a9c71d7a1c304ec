/*
 * Base for guard behaviours: subclasses implement Control to steer one guard. They use these
 * helpers to turn a path step into a guard command and to search paths. While the runner is in its
 * IsHorrible state, SearchPath ignores the requested target and instead searches, with a
 * turn-limited finder, toward a point far from the runner's destination.
 */
using Melvezo;
using UnityEngine;


namespace LodeRunner
{
	public abstract class AI : ResettableEntity
	{
		// inejctions
		[Injection]
		TileMap map = null;

		[Injection]
		Runner runner = null;

		[Injection]
		TurnLimitPathFinder turnLimitPathFinder = null;



		public abstract void Control(Guard guard);





		protected bool CommandByPos(Guard guard, PointI curPos, PointI nextPos)
		{
			int dist = curPos.TaxiDistance(nextPos);
			// A same-row step of distance 2 is treated as a jump. For example, (3,5) to (5,5)
			// jumps right; a distance of 1 on the same row walks.
			if (dist == 2 && curPos.y == nextPos.y)
				return curPos.x < nextPos.x ? guard.CommandJumpRight() : guard.CommandJumpLeft();
			
			if (curPos.y == nextPos.y)
				return curPos.x < nextPos.x ? guard.CommandRight() : guard.CommandLeft();

			// Any other step is taken as vertical: a larger y means down, matching the tile rows
			// growing downward.
			return curPos.y < nextPos.y ? guard.CommandDown() : guard.CommandUp();
		}

		protected PointI GetFarthestPositionFromRunner(PointI runnerPos, PointI guardPos)
		{
			// Pushes the guard along the runner-to-guard direction by more than the map's width
			// plus height, so the point lands past the map edge before clamping.
			Vector2 direction = guardPos.ToVector2() - runnerPos.ToVector2();
			direction.Normalize();

			Vector2 farthestPos = guardPos.ToVector2() + direction * (map.Data.Size.x + map.Data.Size.y);
			// If the result shares a column or row with the runner, it is shoved a full map size
			// to a random side. After clamping it then sits on an edge rather than in line with
			// the runner.
			PointI farthest = Coordinates.ToTile_Round(farthestPos);

			// ensure alignment
			if (farthest.x == runnerPos.x)
				farthest.x += RandomEx.CoinToss() ? map.Data.Size.x : -map.Data.Size.x;

			// ensure alignment
			if (farthest.y == runnerPos.y)
				farthest.y += RandomEx.CoinToss() ? map.Data.Size.y : -map.Data.Size.y;

			// clamp
			farthest.x = Mathf.Clamp(farthest.x, 0, map.Data.Size.x - 1);
			farthest.y = Mathf.Clamp(farthest.y, 0, map.Data.Size.y - 1);

			return farthest;
		}

		protected bool SearchPath(PathFinder pathFinder, PathFinder.Path path, PointI fromPos, PointI targetPos)
		{
			if (runner.IsHorrible == true)
			{
				// MaxTurn is set on the shared finder on every call, so a value left by other code
				// does not carry into flee searches.
				turnLimitPathFinder.MaxTurn = 1;
				return turnLimitPathFinder.Search(path, fromPos, GetFarthestPositionFromRunner(runner.DestPos, fromPos));
			}

			return pathFinder.Search(path, fromPos, targetPos);
		}



		// message
		public class RunnerDetected : MessageBase
		{
			public AI Ai = null;
		}

		public class RunnerMissed : MessageBase
		{
			public AI Ai = null;
		}

	}
}
