using Melvezo;
using LodeRunner.Model;
using ParticlePlayground;
using UnityEngine;
using Vectrosity;

namespace LodeRunner
{
	/// <summary>
	/// 블라인드 인공지능 인식장애 AI의 상태구조를 정의한 클래스입니다.
	/// 기본 원리는 스마트 AI와 동일하며, 스카웃 노드가 끊긴 상태에서 의심하는 동작이 있습니다.
	/// {Wait <-> Chase <-> Missing -> Stray <-> Chase} 순으로 이어집니다.
	/// </summary>
	public class BlindAI : AI
	{
		/// <summary> 현재 AI의 상태를 정의합니다. </summary>
		protected enum State
		{
			/// <summary> Runner를 기다리는 상태입니다.</summary>
			Wait,
			/// <summary>Runner를 쫓는 상태입니다.</summary>
			Chase,
			/// <summary> Runner를 놓친 상태입니다.</summary>
			Missing,
			/// <summary> 헤매는 상태입니다.</summary>
			Stray
		}

		[Injection] OccupancyMap map;
		[Injection] Runner runner;
		[Injection] PathFinder pathFinder;
		[Injection] StepLimitPathFinder stepLimitPathFinder;
		/// <summary>조명 환경 리퍼런스입니다.</summary>
		[Injection]
		protected LightEnv LightEnv;

		/// <summary>
		/// Shared between Chase and Missing: Missing keeps walking whatever route Chase or Stray
		/// last searched, so it is never cleared on a state change.
		/// </summary>
		PathFinder.Path path = new PathFinder.Path();
		PathLine pathLine = new PathLine();


		/// <summary>FSM 리퍼런스입니다.</summary>
		protected FSM<State> Fsm = new FSM<State>();
		Guard guard;

		/// <summary>목표 Runner를 쫓기위해 Guard가 AStar 탐색을 시눕할 간격입니다.(Frame)</summary>
		int searchSkipCount;

		VectorLine debugTargetCircle;

		protected override bool OnSetup()
		{
			searchSkipCount = AIOptions.Smart_SearchPeriod;
			// The debug circle is allocated even when ShowGuardTarget is off, because the option
			// handler only toggles active and assumes the line exists.
			debugTargetCircle = VectorLineEx.AllocateCircle3D(31, Vector3.zero, 1.0f, new Color32(255, 0, 0, 255), 2.0f);
			debugTargetCircle.SetLayer("2D");
			debugTargetCircle.active = AIOptions.ShowGuardTarget;
			Fsm.Setup(this, State.Wait);
			return true;
		}

		protected override void OnCleanup()
		{
			VectorLine.Destroy(ref debugTargetCircle);
			pathLine.Cleanup();
			guard = null;
			Fsm.Cleanup();

			PlaygroundEx.Stop(ref whatFx);
		}

		public override void Control(Guard guard_)
		{
			// The guard is stored before the controllable check, so the Revived handler compares
			// against the last guard passed in, even on frames where it does not act.
			this.guard = guard_;
			if(guard.IsUserControllable() == false)
			{
				return;
			}
			Fsm.Update();
			DisplayDebugInfo();
		}

		/// <summary>
		/// Guard가 부활되었음을 감지합니다.
		/// </summary>
		[Handler]
		void Handler_Guard_Revived(Guard.Revived msg)
		{
			if(msg.Guard == guard)
			{
				// Reviving restarts the machine in Wait, which moves straight to Chase only if the
				// runner is within Blind_ChaseDistance.
				Fsm.SwitchTo(State.Wait);
			}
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
		/// Runner를 기다리는 상태입니다.
		/// </summary>
		[FSM]
		void Wait(Updating e)
		{
			ToChase();
			pathLine.Show(false);
		}

		/// <summary>
		/// Runner를 추적하는 상태입니다.
		/// </summary>
		[FSM]
		void Chase(BeginState e)
		{
			// Starting at the period value makes the first Chase update search at once instead of
			// walking an old path.
			searchSkipCount = AIOptions.Blind_SearchPeriod;
		}

		/// <summary>
		/// Runner를 추적하는 상태입니다.
		/// </summary>
		[FSM]
		void Chase(Updating e)
		{
			//Runner와 멀어지면 놓친상태로 전환합니다.
			float floatDistance = Vector2.Distance(guard.DestPos.ToVector2(), runner.DestPos.ToVector2());
			// Leaving Chase uses a fixed 10 tiles, while entering uses Blind_ChaseDistance; the
			// gap between the two keeps the guard from flickering between states near the edge.
			if(floatDistance > 10)
			{
				Fsm.SwitchTo(State.Missing);
				return;
			}

			//탐색 주기마다 경로를 다시 탐색합니다.
			if(searchSkipCount >= AIOptions.Blind_SearchPeriod)
			{
				SearchPath();
				searchSkipCount = 0;
			}
			searchSkipCount ++;

			//다음 위치로 이동합니다.
			PointI guardTilePos = guard.DestPos;
			PointI nextPos = FindNextPos(guardTilePos);
			if(guardTilePos != nextPos)
			{
				CommandByPos(guard, guardTilePos, nextPos);
			}
		}

		/// <summary>
		/// Runner를 놓친 상태입니다.
		/// </summary>
		[FSM]
		void Missing(BeginState e)
		{
			// In Missing, searchSkipCount counts steps taken rather than frames waited.
			searchSkipCount = 0;
		}
		
		/// <summary>
		/// Runner를 놓친 상태입니다.
		/// </summary>
		[FSM]
		void Missing(Updating e)
		{
			if(ToChase())
			{
				return;
			}

			PointI guardTilePos = guard.DestPos;
			PointI nextPos = FindNextPos(guardTilePos);
			//이동할 좌표가 없거나 경로 진행을 완료하면 헤매기 상태로 전환합니다.
			if(guardTilePos == nextPos || searchSkipCount > path.Steps.Count)
			{
				Fsm.SwitchTo(State.Stray);
				return;
			}
			
			CommandByPos(guard, guardTilePos, nextPos);
			searchSkipCount ++;
		}

		int waitForNextStray;
		/// <summary>
		/// Runner를 놓치고 헤매는 상태입니다.
		/// </summary>
		[FSM]
		void Stray(BeginState e)
		{
			// Random.Range with int arguments excludes the maximum, so the wait is
			// Blind_MinWaitStray to Blind_MaxWaitStray - 1 frames.
			waitForNextStray = UnityEngine.Random.Range(AIOptions.Blind_MinWaitStray, AIOptions.Blind_MaxWaitStray);
			searchSkipCount = 0;

			//의심하는 감정표현 연출을 시작합니다.
			Vector3 worldPos = Coordinates.MapToWorld(guard.DestPos.ToVector2() + Coordinates.TILE_TOP_OFFSET, -1f);
			// The effect handle is stopped in Stray's EndState and again in OnCleanup, so it must
			// stay in whatFx for both.
			whatFx = PlaygroundEx.Play("FX_Emotion_What", worldPos);
			whatFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
		}
		
		/// <summary>
		/// Runner를 놓치고 헤매는 상태입니다.
		/// </summary>
		[FSM]
		void Stray(Updating e)
		{
			if(ToChase())
			{
				return;
			}

			//waitForNextStray 만큼 대기합니다.
			if(searchSkipCount < waitForNextStray)
			{
				searchSkipCount ++;
				return;
			}

			//blindStrayDistance 안에서 무작위 지점을 경로 탐색합니다.
			SearchRandomPath(AIOptions.Blind_StrayDistance);
			
			//놓친 상태로 전환합니다.
			Fsm.SwitchTo(State.Missing);
		}
		
		/// <summary>
		/// Runner를 놓치고 헤매는 상태입니다.
		/// </summary>
		[FSM]
		void Stray(EndState e)
		{
			//의심하는 감정표현 연출을 종료합니다.
			PlaygroundEx.Stop(ref whatFx);
		}

		/// <summary>
		/// Runner가 근처에 있으면 추격 상태로 전환합니다.
		/// </summary>
		bool ToChase()
		{
			//Runner를 쫒는 대상이 아닌경우,
			if(runner.IsKindGuard)
			{
				// Returning false keeps the guard straying instead of chasing when the runner
				// counts as a guard.
				return false;
			}
			
			//블라인드 Guard는 가까이 있는 Runner만 인식합니다.
			float floatDistance = Vector2.Distance(guard.DestPos.ToVector2(), runner.DestPos.ToVector2());
			if(floatDistance <  AIOptions.Blind_ChaseDistance)
			{
				Fsm.SwitchTo(State.Chase);
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// 목표 Runner에게 경로를 탐색합니다.
		/// </summary>
		void SearchPath()
		{
			path.Aspect = guard.GetMoveAspect();
			SearchPath(pathFinder, path, guard.DestPos, runner.DestPos);
			if(AIOptions.ShowGuardPath)
			{
				pathLine.UpdatePath(path);
				pathLine.Show(true);
			}
		}
		
		/// <summary>
		/// Runner와는 관계없이 랜덤한 지점으로 경로를 탐색합니다.
		/// </summary>
		/// <param name="maxStep">MaxStep.</param>
		void SearchRandomPath(int maxStep)
		{
			path.Aspect = guard.GetMoveAspect();
			// Each offset lies in -maxStep to maxStep - 1 because the int Range excludes the
			// maximum; the target may be off-map or unreachable, and the step limit bounds the
			// search.
			PointI targetPos = guard.DestPos + new PointI(UnityEngine.Random.Range(-maxStep, maxStep), UnityEngine.Random.Range(-maxStep, maxStep));
			stepLimitPathFinder.MaxStep = maxStep;
			stepLimitPathFinder.Search(path, this.guard.DestPos, targetPos);
			if(AIOptions.ShowGuardPath)
			{
				pathLine.UpdatePath(this.path);
				pathLine.Show(true);
			}
		}

		/// <summary>
		/// 남은 경로를 이용해 현재 위치의 다음 이동할 위치를 찾습니다.
		/// </summary>
		/// <returns>The next position.</returns>
		/// <param name="curPos">Current position.</param>
		PointI FindNextPos(PointI curPos)
		{
			// The last step has no successor, so it is skipped; a guard off the path or at its end
			// gets its own position back, which callers read as "no move".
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



		PlaygroundParticlesC whatFx;

		void DisplayDebugInfo()
		{
			// Only the endpoint is drawn, and only when a path exists, so an empty path leaves the
			// last drawn circle in place.
			if(debugTargetCircle.active == true)
			{
				if(path.Steps.Count > 0)
				{
					PointI endPos = path.Steps.LastElement();
					Vector3 endWorldPos = Coordinates.MapToWorld(endPos.ToVector2() + Coordinates.TILE_CENTER_OFFSET, -9f);
					debugTargetCircle.MakeCircle(endWorldPos, 0.24f);
					debugTargetCircle.Draw3D();
				}
			}
		}
	}
}
