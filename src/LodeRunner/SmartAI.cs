/*
 * Makes a guard chase the runner along a path-finder route, one path step per Control call.
 * Searches are throttled by a skip counter only while the guard is not jumpable; otherwise a new
 * path is found on every call. Nothing happens while the guard is not controllable or the runner
 * is a kind guard. The target circle is drawn when ShowGuardTarget is on.
 */
using System;
using UnityEngine;
using Melvezo;
using Vectrosity;

namespace LodeRunner
{
	public class SmartAI : AI
	{
		[Melvezo.Injection] private Runner runner;
		[Melvezo.Injection] private PathFinder pathFinder;

		private Guard guard;
		private PathFinder.Path path = new PathFinder.Path();
		/// <summary>
		/// Starts at Smart_SearchPeriod so the first call searches at once. Each search resets it
		/// to 0, and Act raises it when the guard is off the path.
		/// </summary>
		private int searchSkipCount;
		private VectorLine debugTargetCircle = null;

		public SmartAI()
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
			if (guard.IsJumpable == false && searchSkipCount < Model.AIOptions.Smart_SearchPeriod)
			{
				searchSkipCount++;
				return;
			}

			// With a non-jumpable guard and a period of 2, this line is reached on every third
			// call.
			path.Aspect = guard.GetMoveAspect();
			SearchPath(pathFinder, path, guard.DestPos, runner.DestPos);
			searchSkipCount = 0;
		}

		private void Act()
		{
			if (path.Steps.Count < 2)
				return;

			PointI curPos = guard.DestPos;
			// Gets curPos back when the guard is not on the path or is on its last step; the
			// counter is then raised.
			PointI nextPos = FindNextPos(curPos);
			if (curPos == nextPos)
			{
				searchSkipCount++;
				return;
			}

			CommandByPos(guard, curPos, nextPos);
		}

		/// <summary>
		/// Linear scan for the first occurrence of curPos.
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
				// Marks the path's final step.
				var target = path.Steps.LastElement();
				var worldPos = Coordinates.MapToWorld(target.ToVector2() + Coordinates.TILE_CENTER_OFFSET, -9f);
				debugTargetCircle.MakeCircle(worldPos, 0.24f);
				debugTargetCircle.Draw3D();
			}
		}
	}
}
