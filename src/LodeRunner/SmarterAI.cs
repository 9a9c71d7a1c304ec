/*
 * Chases the runner along a path-finder route but looks two steps ahead before moving. It uses
 * OccupancyMap.IsHoldable to stay put rather than step onto a cell it cannot hold. Searches use
 * Smarter_SearchPeriod and are throttled only while the guard is not jumpable. Control skips
 * everything while the guard is not controllable or the runner is a kind guard.
 */
using System;
using UnityEngine;
using Melvezo;
using Vectrosity;

namespace LodeRunner
{
	public class SmarterAI : AI
	{
		[Melvezo.Injection] private OccupancyMap map;
		[Melvezo.Injection] private Runner runner;
		[Melvezo.Injection] private PathFinder pathFinder;

		private Guard guard;
		private PathFinder.Path path = new PathFinder.Path();
		private int searchSkipCount;
		private VectorLine debugTargetCircle = null;

		public SmarterAI()
		{
		}

		protected override bool OnSetup()
		{
			// Equal to the period, so the first call searches immediately.
			searchSkipCount = Model.AIOptions.Smarter_SearchPeriod;
			debugTargetCircle = VectorLineEx.AllocateCircle3D(31, Vector3.zero, 1f, new Color32(255, 0, 0, 255), 2f);
			debugTargetCircle.SetLayer("2D");
			debugTargetCircle.active = Model.AIOptions.ShowGuardTarget;
			return true;
		}

		protected override void OnCleanup()
		{
			VectorLine.Destroy(ref debugTargetCircle);
			guard = null;
		}

		public override void Control(Guard guard_)
		{
			guard = guard_;

			if (!guard.IsUserControllable())
				return;

			if (runner.IsKindGuard)
				return;

			SearchPath();
			Act();
			DisplayDebugInfo();
		}

		[Melvezo.Handler("AIOptions.ShowGuardTarget")]
		private void Handler_AIOptions_ShowGuardTarget(Watcher.BoolChanged msg)
		{
			debugTargetCircle.active = (bool)msg.Value;
		}

		private void SearchPath()
		{
			// 최초 위치에 있는 보초는 탐색을 지연한다.
			if (guard.IsJumpable == false && searchSkipCount < Model.AIOptions.Smarter_SearchPeriod)
			{
				searchSkipCount++;
				return;
			}

			path.Aspect = guard.GetMoveAspect();
			SearchPath(pathFinder, path, guard.DestPos, runner.DestPos);
			searchSkipCount = 0;
		}

		private void Act()
		{
			if (path.Steps.Count < 2)
				return;

			PointI curPos = guard.DestPos;
			PointI nextPos = FindNextPos(curPos);
			// Holding in place raises the counter so the next search comes sooner.
			if (curPos == nextPos)
			{
				searchSkipCount++;
				return;
			}

			CommandByPos(guard, curPos, nextPos);
		}

		private PointI FindNextPos(PointI curPos)
		{
			// Both stay curPos when the guard is not on the path.
			var nextPos = curPos;
			var futasPos = curPos;
			for (var i = 0; i < path.Steps.Count - 1; i++)
			{
				var step = path.Steps[i];
				if (step == curPos)
				{
					nextPos = path.Steps[i + 1];
					// futasPos is the step after nextPos, or nextPos itself when nextPos is the
					// last step.
					futasPos = (i + 2) < path.Steps.Count ? path.Steps[i + 2] : nextPos;
					break;
				}
			}

			// 목표 지점에 도달했을 경우.
			if (nextPos == path.TargetPos)
				return nextPos;

			// 목표 지점이 승강기 위쪽에 있을 경우.
			if (nextPos == futasPos && !map.IsHoldable(nextPos, guard.GetMoveAspect(), false))
				return curPos;

			// 한번 건너 뛴 지점이 목표지점 아래있고, 해당 지점에 홀더블한 위치가 없는 경우
			// EX) 사기꾼이 " ◁□"에서 " ◁S□ = ◁E□" 위치로 가는 경로를 가지는 경우 우측에 가지 않고
			// 서성거리거나, 이전 지점으로 돌아가는 것을 방지한다.
			if (nextPos.y == futasPos.y && !map.IsHoldable(nextPos, guard.GetMoveAspect() & ~MoveAspect.CrossEdge, false))
				return curPos;

			// Reached when the next step is the target or passes both checks above. A final step
			// must be holdable with the full move aspect, and a step on a level stretch must be
			// holdable without CrossEdge.
			return nextPos;
		}

		private void DisplayDebugInfo()
		{
			if (debugTargetCircle.active == false)
				return;

			// 목표 표시
			if (path.Steps.Count > 0)
			{
				var target = path.Steps.LastElement();
				var worldPos = Coordinates.MapToWorld(target.ToVector2() + Coordinates.TILE_CENTER_OFFSET, -9f);
				debugTargetCircle.MakeCircle(worldPos, 0.24f);
				debugTargetCircle.Draw3D();
			}
		}

	}
}
