using Melvezo;
using LodeRunner.Model;
using UnityEngine;
using Vectrosity;

namespace LodeRunner
{
	/// <summary>
	/// 한계 인공지능 최단거리 보장 구간 AI에 대해 정의한 클래스입니다.
	/// </summary>
	public class LimitedAI : AI
	{
		[Injection] Runner runner;
		[Injection] TurnLimitPathFinder turnLimitPathFinder;

		PathFinder.Path path = new PathFinder.Path();
		PathLine pathLine = new PathLine();

		Guard guard;

		/// <summary>목표 Runner를 쫓기위해 Guard가 AStar 탐색을 시눕할 간격입니다.(Frame)</summary>
		int searchSkipCount;

		VectorLine debugTargetCircle;

		protected override bool OnSetup()
		{
			// Starting at Smart_SearchPeriod means the first search happens on the first frame
			// only if that value is at least Limit_SearchPeriod.
			searchSkipCount = AIOptions.Smart_SearchPeriod;
			debugTargetCircle = VectorLineEx.AllocateCircle3D(31, Vector3.zero, 1.0f, new Color32(255, 0, 0, 255), 2.0f);
			debugTargetCircle.SetLayer("2D");
			debugTargetCircle.active = AIOptions.ShowGuardTarget;
			return true;
		}

		protected override void OnCleanup()
		{
			VectorLine.Destroy(ref debugTargetCircle);
			pathLine.Cleanup();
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
		/// 디버그 표시옵션의 경로를 탐지합니다.
		/// </summary>
		[Handler("AIOptions.ShowGuardPath")]
		void Handler_AIOptions_ShowGuardPAth(Watcher.BoolChanged msg)
		{
			if(msg.Value == false)
			{
				pathLine.Show(false);
				pathLine.Cleanup();
			}
		}


		/// <summary>
		/// 목표 Runner에게 경로를 탐색합니다.
		/// </summary>
		void SearchPath()
		{
			if(searchSkipCount < AIOptions.Limit_SearchPeriod)
			{
				searchSkipCount ++;
				return;
			}

			path.Aspect = guard.GetMoveAspect();
			// Set right before each search because the path finder is injected and may be shared
			// with other users.
			turnLimitPathFinder.MaxTurn = AIOptions.Limit_MaxTurnCount;
			
			SearchPath(turnLimitPathFinder, path, guard.DestPos, runner.DestPos);
			if(AIOptions.ShowGuardPath)
			{
				pathLine.UpdatePath(path);
				pathLine.Show(true);
			}
			searchSkipCount = 0;
		}

		/// <summary>
		/// 행동한다.
		/// </summary>
		void Act()
		{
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
				// A guard that is off the path or at its end pushes the next search earlier rather
				// than standing and waiting out the full period.
				searchSkipCount ++;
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
