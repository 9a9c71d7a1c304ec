using Melvezo;
using LodeRunner.Model;
using UnityEngine;
using Vectrosity;

namespace LodeRunner
{
	/// <summary>
	/// 협동 인공지능에 대해 정의한 클래스입니다.
	/// </summary>
	public class CooperativeAI : AI
	{
		[Injection] OccupancyMap map;
		[Injection] Runner runner;
		[Injection] PathFinder pathFinder;

		/// <summary>
		/// Static, so the alternation runs across all instances for the whole session and is never
		/// reset.
		/// </summary>
		static int serial;
		Guard guard;
		int searchSkipCount;
		PathFinder.Path path = new PathFinder.Path();
		bool leftChase;

		VectorLine debugTargetCircle;

		protected override bool OnSetup()
		{
			// Starting at the period value makes the first Control call search immediately.
			searchSkipCount = AIOptions.Cooperative_SearchPeriod;

			//가드마다 접근 방향을 번갈아 정합니다.
			leftChase = ((serial ++ % 2) == 0);

			debugTargetCircle = VectorLineEx.AllocateCircle3D(31, Vector3.zero, 1.0f, new Color32(255, 0, 0, 255), 2.0f);
			debugTargetCircle.SetLayer("2D");
			debugTargetCircle.active = AIOptions.ShowGuardTarget;
			return true;
		}

		protected override void OnCleanup()
		{
			VectorLine.Destroy(ref debugTargetCircle);
			guard = null;
		}

		public override void Control(Guard guard_)
		{
			this.guard = guard_;
			if(guard.IsUserControllable() == false)
			{
				return;
			}

			if(runner.IsKindGuard)
			{
				return;
			}

			SearchPath();
			Act();
			DisplayDebugInfo();
		}

		/// <summary>
		/// 디버그 표시옵션의 위치를 탐지합니다.
		/// </summary>
		[Handler("AIOptions.ShowGuardTarget")]
		void Handler_AIOptions_ShowGuardTarget(Watcher.BoolChanged msg)
		{
			debugTargetCircle.active = msg.Value;
		}

		/// <summary>
		/// 목표 Runner에게 경로를 탐색합니다.
		/// </summary>
		void SearchPath()
		{
			//점프 가능한 상태가 아니면 cooperativeSearchPeriod 에 한번만 탐색하여 부하를 줄입니다.
			if(guard.IsJumpable == false && searchSkipCount < AIOptions.Cooperative_SearchPeriod)
			{
				searchSkipCount  ++;
				return;
			}

			PointI targetPos = runner.DestPos;
			PointI guardPos = guard.DestPos;

			//overSmartness를 막고자.
			if(guardPos.TaxiDistance(targetPos) <= 2)
			{
				path.GuardAware = false;
				// The runner's tile, left as an obstacle by an earlier flanking search, is cleared so
				// the direct path can reach it.
				path.CustomObstacle = TileMap.INVALID_POS;
				path.Aspect = guard.GetMoveAspect();
				SearchPath(pathFinder, path, guardPos, targetPos);
				searchSkipCount = 0;
				return;
			}

			// Marks the runner's tile as blocked so the flanking path goes around it; it is
			// cleared only when falling back to the runner's tile itself.
			path.CustomObstacle = targetPos;

			//깔끔하게 어울리지 않는 포지션
			//현재는 우각좌각만.
			PointI leftSidePos = (leftChase ? targetPos.NextLeft : targetPos.NextRight);
			if(IsApproachable(targetPos, leftSidePos) == false)
			{
				//좌우로 접근할 수 없으면 상하로 접근합니다.
				PointI upsidePos = leftChase ? targetPos.NextTop : targetPos.NextBottom;
				if(IsApproachable(targetPos, upsidePos) == false)
				{
					//러너와 동일한 위치에서 원하는 위치가 없으면 그냥 러너 위치로 간다.
					leftSidePos = targetPos;
					path.CustomObstacle = TileMap.INVALID_POS;
				}
				else
				{
					leftSidePos = upsidePos;
				}
			}

			path.GuardAware = true;
			path.Aspect = guard.GetMoveAspect();
			SearchPath(pathFinder, path, guard.DestPos, leftSidePos);
			searchSkipCount = 0;
		}

		/// <summary>
		/// approachPos까지 갈 수 있으면 true를 반환합니다.
		/// targetPos는 Occupied로 판단할 수 없기 때문에 직접 유효한지 판단합니다.
		/// </summary>
		bool IsApproachable(PointI targetPos, PointI approachPos)
		{
			// The runner's own tile would count as occupied, so only the approach tile is checked
			// here.
			if(map.IsPathBlocked(approachPos, guard.GetMoveAspect(), true))
			{
				return false;
			}

			if(approachPos.y == targetPos.y)
			{
				if(map.IsHoldable(approachPos, guard.GetMoveAspect(), false) == false)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// 행동한다.
		/// </summary>
		void Act()
		{
			// A path needs at least a start and one further step to give a move.
			if(path.Steps.Count < 2)
			{
				return;
			}
			
			PointI guardTilePos = guard.DestPos;
			PointI nextPos = FindNextPos(guardTilePos);

			//DestPos는 목적지가 아니라 지금, *지점* 이다.
			//다음 위치가 없으면 이동하지 않고 재탐색 시점을 앞당깁니다.
			if(guardTilePos == nextPos)
			{
				// Each stalled frame moves the counter toward the search period, so the next
				// search comes sooner.
				++ searchSkipCount;
				return;
			}

			CommandByPos(guard, guardTilePos, nextPos);
		}

		/// <summary>
		/// 남은 경로를 이용해 현재 위치의 다음 이동할 위치를 찾습니다.
		/// </summary>
		/// <returns>The next position.</returns>
		/// <param name="curPos">Current position.</param>
		PointI FindNextPos(PointI curPos)
		{
			for(int index = 0 ; index < path.Steps.Count - 1 ; index ++)
			{
				PointI pos = path.Steps[index];
				if(pos == curPos)
				{
					return path.Steps[index+1];
				}
			}
			return curPos;
		}

		void DisplayDebugInfo()
		{
			if(debugTargetCircle.active == true)
			{
				if(path.Steps.Count > 0)
				{
					PointI endPos = path.Steps.LastElement();

					//Point to Vector3.
					Vector3 endWorldPos = Coordinates.MapToWorld(endPos.ToVector2() + Coordinates.TILE_CENTER_OFFSET, -9f);
					debugTargetCircle.MakeCircle(endWorldPos, 0.24f);
					debugTargetCircle.Draw3D();
				}
			}
		}
	}
}
