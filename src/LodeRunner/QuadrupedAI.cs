/*
 * Runs a guard as a four-state machine that patrols along a row. The guard walks in its facing
 * direction, waits when blocked and then turns around. On seeing the runner ahead, it pauses
 * before chasing. Each move is to the side cell or a one-cell climb or drop, and the offset is
 * turned into a guard command. Entering detection dispatches RunnerDetected and leaving the chase
 * dispatches RunnerMissed, both naming this AI.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using Vectrosity;

namespace LodeRunner
{
	public class QuadrupedAI : AI
	{
		/// <summary>
		/// Only Left and Right are ever assigned here; for the others, GetNextPos stays put and
		/// FlipDir returns them unchanged.
		/// </summary>
		private enum Decision
		{ 
			Left,
			Right,
			Up,
			Down,
			Hold,
		}
		protected enum State
		{
			Roaming,
			Wait,
			DetectRunner,
			Chase,
		}
		protected Melvezo.FSM<State> Fsm = new Melvezo.FSM<State>();

		public PointI DecisionPos;

		[Melvezo.Injection] private TileMap map;
		[Melvezo.Injection] private OccupancyMap occupancyMap;
		[Melvezo.Injection] private Runner runner;

		private VectorLine debugDecisionText;
		private VectorLine debugTargetline;
		private VectorLine debugOccupiedPosCircle;
		private VectorLine debugStateText;
		private Decision decision;

		private Guard guard;
		/// <summary>
		/// The same message objects are reused for every dispatch, with Ai set just before each
		/// one.
		/// </summary>
		private RunnerDetected runnerDetectedMsg = new RunnerDetected();
		private RunnerMissed runnerMissedMsg = new RunnerMissed();
		/// <summary>
		/// Last cell where the runner was seen; the chase keeps heading for it after the runner
		/// leaves sight.
		/// </summary>
		private PointI lastRunnerPos;


		public QuadrupedAI()
		{
		}

		protected override bool OnSetup()
		{
			PrepareDebug();
			Fsm.Setup(this, State.Roaming);
			return true;
		}

		protected override void OnCleanup()
		{
			guard = null;
			VectorLine.Destroy(ref debugDecisionText);
			VectorLine.Destroy(ref debugStateText);
			VectorLine.Destroy(ref debugOccupiedPosCircle);
			VectorLine.Destroy(ref debugTargetline);
		}

		public override void Control(Guard guard_)
		{
			// Also true on the first call, while guard is still null.
			if (guard != guard_)
				decision = guard_.IsLeft ? Decision.Left : Decision.Right; // guard가 body를 돌리지 않도록 한다.

			guard = guard_;

			if (!guard.IsUserControllable())
				return;

			Fsm.Update();
			DisplayDebugInfo();
		}

		[Melvezo.Handler("AIOptions.ShowDebug")]
		private void Handler_AIOptions_ShowDebug(Watcher.BoolChanged msg)
		{
			PrepareDebug();
		}

		[FSM]
		private void Roaming(Updating e)
		{
			// 이동 방향이 바뀌면 바로 바뀌지 않고 지연된다.
			// - 몬스터가 벽에 붙어서 진로를 지연했다가 바꾸는 듯, 부드럽지 않은 행동을 보인다.
			// - 몬스터가 조금 더 자연스럽게 보인다.
			var nextPos = GetNextPos(guard.TilePos, decision);
			// A blocked next cell sends the guard to Wait before any sight check.
			if (!IsMoveable(nextPos))
			{
				Fsm.SwitchTo(State.Wait);
				return;
			}

			// A kind-guard or horrible runner is ignored while roaming.
			if (!runner.IsKindGuard && !runner.IsHorrible && IsInSight(runner.DestPos))
			{
				Fsm.SwitchTo(State.DetectRunner);
				return;
			}

			var isSucced = Act(nextPos);
			if (!isSucced)
			{
				Fsm.SwitchTo(State.Wait);
				return;
			}
		}

		[FSM]
		private void Wait(Updating e)
		{
			// Until Quadruped_WaitTurn has passed since entering Wait, the guard keeps facing the
			// blocked side.
			if (Fsm.StateElapsedTime < Model.AIOptions.Quadruped_WaitTurn)
				return;

			decision = FlipDir(decision);
			guard.LookAt(decision == Decision.Left);

			Fsm.SwitchTo(State.Roaming);
		}

		[FSM]
		private void DetectRunner(BeginState e)
		{
			// Runs once on entry. The guard does not move during DetectRunner; it only waits
			// Quadruped_DelayToChase before chasing.
			lastRunnerPos = runner.DestPos;
			runnerDetectedMsg.Ai = this;
			runnerDetectedMsg.Dispatch();
		}

		[FSM]
		private void DetectRunner(Updating e)
		{
			if (Fsm.StateElapsedTime < Model.AIOptions.Quadruped_DelayToChase)
				return;

			Fsm.SwitchTo(State.Chase);
		}

		[FSM]
		private void Chase(Updating e)
		{
			// Here only a kind-guard runner is hidden, so a horrible runner still updates the last
			// known position.
			var isRunnerInSight = !runner.IsKindGuard && IsInSight(runner.DestPos);
			if (isRunnerInSight)
				lastRunnerPos = runner.DestPos;

			// The chase ends when neither the runner nor the last known position is visible, when
			// the guard stands on that position, or when a move fails. Every exit runs
			// Chase(EndState).
			if (!isRunnerInSight && !IsInSight(lastRunnerPos))
			{
				Fsm.SwitchTo(State.Roaming);
				return;
			}

			if (lastRunnerPos == guard.DestPos)
			{
				Fsm.SwitchTo(State.Roaming);
				return;
			}			

			var nextPos = GetNextPos(guard.TilePos, decision);
			var isSucced = Act(nextPos);
			if (!isSucced)
			{
				Fsm.SwitchTo(State.Roaming);
				return;
			}
		}

		[FSM]
		private void Chase(EndState e)
		{
			runnerMissedMsg.Ai = this;
			runnerMissedMsg.Dispatch();
		}

		/// <summary>
		/// Scans cell by cell in the facing direction while cells are moveable and stay on the
		/// guard's row, so a wall, another guard, a climb or a drop cuts off sight. A guard at
		/// (5,3) facing right sees a runner at (8,3) only if (6,3) and (7,3) are moveable.
		/// </summary>
		private bool IsInSight(PointI pos)
		{
			var nextPos = GetNextPos(guard.TilePos, decision);
			while (IsMoveable(nextPos))
			{
				if (nextPos.y != guard.TilePos.y)
					break;

				if (nextPos == pos)
					return true;

				nextPos = GetNextPos(nextPos, decision);
			}
			return false;
		}

		private Decision FlipDir(Decision decision_)
		{
			if (decision_ == Decision.Left)
				return Decision.Right;
			else if (decision_ == Decision.Right)
				return Decision.Left;
			else
				return decision_;
		}

		/// <summary>
		/// Left and right mirror each other. An open, non-standable side cell with a standable,
		/// non-hole cell under it gives that lower diagonal. A blocked side cell with open cells
		/// above the guard and above the side cell, the latter standable, gives that upper
		/// diagonal. Otherwise the result is the side cell.
		/// </summary>
		private PointI GetNextPos(PointI pos, Decision decision_)
		{
			if (decision_ == Decision.Left)
			{
				var adjacent = pos.NextLeft;
				if (occupancyMap.IsPassable(adjacent))
				{
					var through = pos.NextLeft;
					var dest = adjacent.NextBottom;
					if (occupancyMap.IsPassable(through) && !occupancyMap.IsStandable(adjacent) && occupancyMap.IsStandable(dest) && map.Blocks[dest] != BlockType.Hole)
						return dest;
				}
				else
				{
					var through = pos.NextTop;
					var dest = adjacent.NextTop;
					if (occupancyMap.IsPassable(through) && occupancyMap.IsPassable(dest) && occupancyMap.IsStandable(dest) )
						return dest;
				}
				return adjacent;
			}
			else if (decision_ == Decision.Right)
			{
				var adjacent = pos.NextRight;
				if (occupancyMap.IsPassable(adjacent))
				{
					var through = pos.NextRight;
					var dest = adjacent.NextBottom;
					if (occupancyMap.IsPassable(through) && !occupancyMap.IsStandable(adjacent) && occupancyMap.IsStandable(dest) && map.Blocks[dest] != BlockType.Hole)
						return dest;
				}
				else
				{
					var through = pos.NextTop;
					var dest = adjacent.NextTop;
					if (occupancyMap.IsPassable(through) && occupancyMap.IsPassable(dest) && occupancyMap.IsStandable(dest))
						return dest;
				}
				return adjacent;
			}
			return pos;
		}

		/// <summary>
		/// Rejects blocked cells and cells with a guard in or directly under them, and keeps
		/// non-hoppable guards on their row. A hole below is accepted before the standable test.
		/// </summary>
		bool IsMoveable(PointI pos)
		{
			if (!occupancyMap.IsPassable(pos))
				return false;
			if (occupancyMap.IsThere<Guard>(pos))
				return false;
			if (occupancyMap.IsThere<Guard>(pos.NextBottom))
				return false;
			if (!guard.IsHoppable)
				if (pos.y != guard.TilePos.y)
					return false;

			if (map.IsHole(pos.NextBottom)) // 벽돌에 구멍이 있으면 보초는 지나간다.
				return true;

			return occupancyMap.IsStandable(pos);
		}

		private bool Act(PointI nextPos)
		{
			var pos = guard.DestPos;
			if (pos == nextPos)
				return false;

			// A hop changes x and y by one each, a taxi distance of 2; anything farther is refused
			// with a warning.
			if (pos.TaxiDistance(nextPos) > 2)
			{
				Debug.LogWarning($"Act: TaxiDistance > 2");
				return false;
			}

			if (pos.x == nextPos.x)
			{
				if (pos.y < nextPos.y)
					return guard.CommandUp();
				else
					return guard.CommandDown();
			}

			if (pos.y == nextPos.y)
			{
				if (pos.x < nextPos.x)
					return guard.CommandRight();
				else
					return guard.CommandLeft();
			}

			// The signs of the x and y differences pick one of four hop commands. A false result
			// makes the calling state switch away.
			var right = pos.x < nextPos.x;
			var down = pos.y < nextPos.y;
			if (!right && !down)
				return guard.CommandHopLeftUp();
			else if (!right)
				return guard.CommandHopLeftDown();
			else if (!down)
				return guard.CommandHopRightUp();
			else
				return guard.CommandHopRightDown();
		}

		private void PrepareDebug()
		{
			// Does nothing while ShowDebug is off; otherwise each line is created once and reused,
			// so repeated option changes allocate nothing new.
			if (Model.AIOptions.ShowDebug == false)
				return;

			if (debugDecisionText == null)
			{
				debugDecisionText = new VectorLine("DecisionText", new List<Vector3>(0), null, 1f, LineType.Discrete);
				debugDecisionText.SetLayer("2D");
			}
			debugDecisionText.active = Model.AIOptions.ShowDebug;

			if (debugTargetline == null)
				debugTargetline = VectorLine.SetLine(Color.green, new Vector3[]
				{
					Vector3.zero,
					Vector3.zero,
				});
			debugTargetline.active = Model.AIOptions.ShowDebug;

			if (debugOccupiedPosCircle == null)
				debugOccupiedPosCircle = VectorLineEx.AllocateCircle3D(31, Vector3.zero, 0.24f, new Color32(255, 0, 0, 255), 1f);
			debugOccupiedPosCircle.active = Model.AIOptions.ShowDebug;

			if (debugStateText == null)
				debugStateText = new VectorLine("StateText", new List<Vector3>(0), null, 1f, LineType.Discrete);
			debugStateText.active = Model.AIOptions.ShowDebug;
		}

		private void DisplayDebugInfo()
		{
			// Only the decision text is drawn, at the bottom of the guard's tile at depth -9.
			if (Model.AIOptions.ShowDebug == false)
				return;

			//다음 방향 표시
			debugDecisionText.MakeText(decision.ToString(), Coordinates.MapToWorld(guard.Pos + Coordinates.TILE_BOTTOM_OFFSET, -9f), 0.096f, false);
			debugDecisionText.Draw3D();
			debugDecisionText.SetRenderLayer("Debug");
		}
	}
}
