/*
 * Drives a guard that stays near home until the runner comes close. Distance is measured from the
 * guard's first recorded position, not its current one. Chasing starts below the chase distance
 * and stops beyond the give-up distance. Each Control call throttles path searches with a skip
 * counter, moves the guard one path step, and draws the path and target when the debug options are
 * on.
 */
using System;
using UnityEngine;
using Melvezo;
using Vectrosity;

namespace LodeRunner
{
	public class LocalAI : AI
	{
		[Melvezo.Injection] private Runner runner;
		[Melvezo.Injection] private PathFinder pathFinder;

		private Guard guard;
		private PathFinder.Path path = new PathFinder.Path();
		/// <summary>
		/// Counts calls since the last search; each search resets it to 0, and Act raises it when
		/// the guard is off the path.
		/// </summary>
		private int searchSkipCount;
		PathLine pathLine = new PathLine();
		private VectorLine debugTargetCircle = null;

		private bool chaseRunner;
		/// <summary>
		/// Captured once from the first guard passed to Control and cleared in cleanup; SearchPath
		/// does nothing while it is null.
		/// </summary>
		private PointI? guardStartPos = null;

		public LocalAI()
		{
		}

		protected override bool OnSetup()
		{
			searchSkipCount = Model.AIOptions.Smart_SearchPeriod;
			debugTargetCircle = VectorLineEx.AllocateCircle3D(31, Vector3.zero, 1f, new Color32(255, 0, 0, 255), 2f);
			debugTargetCircle.SetLayer("2D");
			debugTargetCircle.active = Model.AIOptions.ShowGuardTarget;
			return true;
		}

		protected override void OnCleanup()
		{
			VectorLine.Destroy(ref debugTargetCircle);
			pathLine.Cleanup();
			guard = null;
			guardStartPos = null;
		}

		public override void Control(Guard guard_)
		{
			guard = guard_;
			if (guardStartPos == null)
				guardStartPos = guard.DestPos; // 보초들의 startPos를 저장해, chase모드 입장을 판단하는데 이용한다.

			if (!guard.IsUserControllable())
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

		[Melvezo.Handler("AIOptions.ShowGuardPath")]
		private void Handler_AIOptions_ShowGuardPAth(Watcher.BoolChanged msg)
		{
			// Turning the option on draws nothing here; the path appears at the next search.
			if ((bool)msg.Value == false)
			{
				pathLine.Show(false);
				pathLine.Cleanup();
			}
		}

		private void SearchPath()
		{
			// Searches once every Local_SearchPeriod + 1 calls. With a period of 3, the counter
			// climbs 0, 1, 2 and the fourth call searches and resets it.
			if (searchSkipCount < Model.AIOptions.Local_SearchPeriod)
			{
				searchSkipCount++;
				return;
			}

			if (guardStartPos == null)
				return;

			// Between the two distances, chaseRunner keeps its previous value. With chase 3 and
			// give-up 6, a runner at distance 4 is chased only if a chase is already on.
			var distance = Vector2.Distance(guardStartPos.Value.ToVector2(), runner.DestPos.ToVector2());
			if (distance < Model.AIOptions.Local_ChaseDistance)
				chaseRunner = true;
			if (distance > Model.AIOptions.Local_GiveUpDistance)
				chaseRunner = false;

			path.Aspect = guard.GetMoveAspect();
			// A kind-guard runner is never chased, even in chase mode.
			if (chaseRunner && !runner.IsKindGuard)
				SearchPath(pathFinder, path, guard.DestPos, runner.DestPos);
			else
				pathFinder.Search(path, guard.DestPos, guardStartPos.Value); // 자신의 원래 위치로 돌아갈 때는, cell occupation을 고려하지 않는다.

			if (Model.AIOptions.ShowGuardPath)
			{
				pathLine.UpdatePath(path);
				pathLine.Show(true);
			}
			searchSkipCount = 0;
		}

		private void Act()
		{
			// Moving needs the current step plus at least one more.
			if (path.Steps.Count < 2)
				return;

			PointI curPos = guard.DestPos;
			PointI nextPos = FindNextPos(curPos);
			// The guard is off the path or at its end, so the counter is raised to bring the next
			// search sooner.
			if (curPos == nextPos)
			{
				searchSkipCount++;
				return;
			}

			CommandByPos(guard, curPos, nextPos);
		}

		/// <summary>
		/// Returns the step after the first occurrence of curPos, or curPos itself when it is
		/// absent or only the last step.
		/// </summary>
		private PointI FindNextPos(PointI curPos)
		{
			// 한칸 점프
			for (var i = 0; i < path.Steps.Count - 1; i++)
			{
				var step = path.Steps[i];
				if (step == curPos)
					return path.Steps[i + 1];
			}

			return curPos;
		}

		private void DisplayDebugInfo()
		{
			if (debugTargetCircle.active == false)
				return;

			// 목표 표시
			if (path.Steps.Count > 0)
			{
				// Marks the path's final step, centred on its tile at depth -9.
				var target = path.Steps.LastElement();
				var worldPos = Coordinates.MapToWorld(target.ToVector2() + Coordinates.TILE_CENTER_OFFSET, -9f);
				debugTargetCircle.MakeCircle(worldPos, 0.24f);
				debugTargetCircle.Draw3D();
			}
		}

	}
}
