using UnityEngine;
using System.Collections.Generic;

using Melvezo;
using LodeRunner.Model;
using Vectrosity;

namespace LodeRunner
{
	/// <summary>
	/// 클래식 인공지능 구닥다리 AI에 대해 정의한 클래스입니다.
	/// 무지성 AI로 지르다가 만나면 멈추는 구조입니다.
	/// </summary>
	public class ClassicAI : AI
	{
		[Injection] TileMap map;
		[Injection] OccupancyMap occupancyMap;
		[Injection] Runner runner;

		/// <summary>
		/// Kept only for the debug text, which shows the previous frame's decision.
		/// </summary>
		Decision lastDecision;

		/// <summary> 디버그 표시용으로 타겟 위치를 알려줍니다. </summary>
		public PointI DecisionPos;
		VectorLine debugDecisionText;
		VectorLine debugTargetline;
		VectorLine debugOccupiedPosCircle;
		VectorLine debugStateText;

		Decision decision;
		/// <summary>
		/// 255 sits above every score the estimators can produce (at most 200 plus the map height),
		/// so the first candidate always wins, provided the map is shorter than 55 rows.
		/// </summary>
		float minPriority = 255;
		Guard guard;
		PointI guardPos;
		PointI targetPos;


		protected override bool OnSetup()
		{
			PrepareDebug();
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
			this.guard = guard_;
			if(guard.IsUserControllable() == false)
			{
				return;
			}

			// Think01 and Think02 are not called from anywhere shown; Think03 is the live
			// decision.
			Decision d = Think03();
			Act(d);
			lastDecision = d;
			DisplayDebugInfo();
		}

		/// <summary>
		/// 디버그 표시옵션을 탐지합니다.
		/// </summary>
		[Handler("AIOptions.ShowDebug")]
		void Handler_AIOptions_ShowDebug(Watcher.BoolChanged msg)
		{
			PrepareDebug();
		}

		/// <summary>
		/// LodeRunner 구/초기버전 AI의 사고실험 및 판정입니다.
		/// 
		/// 1. 러너와 수평 위치가 동일하고 낙하상태가 아닌경우 러너쪽으로 이동합니다
		/// 2. 러너보다 상위층 혹은 하위층이고 이동가능한 수직선상에 러너와 수직위치가 동일한 위치가 있는경우 러너쪽으로 이동합니다. 
		/// 발사대 등 낙하상태의 러너이거나 범위를 벗어나더라도 이동합니다. 1순위가 더 높습니다.
		/// </summary>
		/// <returns>The think.</returns>
		/*private, obsolete*/ Decision Think02()
		{
			decision = Decision.Hold;
			minPriority = 255f;

			guardPos = guard.TilePos;
			targetPos = runner.TilePos;

			// Rule 2 scans only columns the guard can reach sideways, then the vertical reach of
			// each column.
			RangeI sideRange = CalculateSideMovableRange(guardPos);

			//1. 러너와 수평 위치가 동일하고 낙하상태가 아닌경우 러너쪽으로 이동합니다.
			if(targetPos.y == guardPos.y && runner.IsFalling() == false && sideRange.IsContained(targetPos.x))
			{
				DecisionPos = guardPos;
				return guard.Pos.x < runner.Pos.x ? Decision.Right : Decision.Left;
			}

			//2. 러너보다 상위층 혹은 하위층이고 이동가능한 수직선상에 러너와 수직위치가 동일한 위치가 있는경우 러너쪽으로 이동합니다. 
			// 발사대 등 낙하상태의 러너이거나 범위를 벗어나더라도 이동합니다. 1순위가 더 높습니다.
			for(int i = sideRange.min; i <= sideRange.max; i ++)
			{
				PointI pos = new PointI(i, guardPos.y);
				RangeI upDownRange = CalculateUpDownMovableRange(pos);
				for(int j = upDownRange.min; j <= upDownRange.max; j ++)
				{
					Decision d;
					if(guardPos.x == pos.x)
					{	//Hold는 없는상태.
						d = guardPos.y < j ? Decision.Down : Decision.Up;
					}
					else
					{
						d = guardPos.x < pos.x ? Decision.Right : Decision.Left;
					}

					float priority;
					if(j == targetPos.y)
					{
						priority = Mathf.Abs(targetPos.x - pos.x);
					}                      
					else if(j < targetPos.y)
					{
						priority = j <= guardPos.y ? 200f : 100f;
						priority +=  Mathf.Abs(j - targetPos.y);
					}
					else
					{
						priority = j <= guardPos.y ? 100f : 200f;
						priority +=  Mathf.Abs(j - targetPos.y);
					}
					if(guardPos.x == pos.x)
					{
						//우선순위를 결정할 보간치 0.5보다 작아야합니다.
						priority -= 0.5f;
					}
					else if(pos.x < guardPos.x)
					{
						//가중치 변경이 100을 넘는 경우 0.5이상 오차가 발생할 수 있습니다.
						//수평이동에서 가중치 순위를 조금 높입니다.
						priority -= Mathf.Abs(guardPos.x - pos.x) * 0.01f;
					}
					else
					{
						//수평이동시, *수직이동보다는 수평이동*에 가중치에 순위를 조금 높입니다.
						priority -= Mathf.Abs(guardPos.x - pos.x) * 0.0001f;
					}

					if(priority < minPriority)
					{
						minPriority = priority;
						decision = d;
						DecisionPos.x = pos.x;
						DecisionPos.y = j;
					}
				}
			}

			return decision;
		}


		/// <summary>
		/// LodeRunner 구/초기버전 AI의 사고실험 및 판정입니다.
		/// 위치비교 후, 이동 가능한 위치의 타일을 검증합니다.
		/// </summary>
		/// <returns>The think.</returns>
		Decision Think03()
		{
			//Decision includes Hold.
			decision = Decision.Hold;
			minPriority = 255f;
			guardPos = guard.TilePos;

			//상대가 Guard면 관조한다.
			if(runner.IsKindGuard)
			{
				return decision;
			}

			//가드의 좌우로 이동가능한 위치(타일) AABB.
			RangeI sideRange = CalculateSideMovableRange(guardPos);

			//러너가 무서운 상태면 러너에게서 가장 먼 위치를 목표로 합니다.
			if(runner.IsHorrible)
			{
				targetPos = GetFarthestPositionFromRunner(runner.TilePos, guardPos);
				if(guardPos.y == targetPos.y)
				{
					// When fleeing on the same row, the target is clamped into reach so the
					// same-row shortcut below can still apply.
					targetPos.x = Mathf.Clamp(targetPos.x, sideRange.min, sideRange.max);
				}
			}
			else
			{
				targetPos = runner.TilePos;
			}


			//어짜피 동일한층에 있으면 가는 것이니까 이해할 수 있음.
			if(targetPos.y == guardPos.y && runner.IsFalling() == false && sideRange.IsContained(targetPos.x))
			{
				//이동가능한것임으로 가응치를 판별할 필요없다.

				//1. 러너와 수평 위치가 동일하고 낙하상태가 아닌경우 러너쪽으로 이동합니다.
				//다른곳에 러너가 있으면 좁아지는 것이라 직진하지 않음.
				int runnerDistance = Mathf.Abs(targetPos.x - guardPos.x);
				//합류후, 혼란을 주기 위해 인접한 경우엔 수직선 탐색으로 넘어갑니다.
				if(runnerDistance > 1 || occupancyMap.IsHoldable(targetPos, runner.MoveAspect, false))
				{
					DecisionPos = targetPos;
					return guard.Pos.x < targetPos.x ? Decision.Right : Decision.Left;
				}
			}


			//추격 플로우
			EstimateVerticalLine(guardPos);

			for(int x = sideRange.min; x < guardPos.x; x ++)
			{
				EstimateVerticalLine(new PointI(x, guardPos.y));
			}
			for(int x = sideRange.max; guardPos.x < x; x --)
			{
				EstimateVerticalLine(new PointI(x, guardPos.y));
			}


			return decision;
		}

		void EstimateVerticalLine(PointI pos)
		{
			//움직일 수 있는거만 검사함.
			RangeI upDownRange = CalculateUpDownMovableRange(pos);

			//상해서 가는거를 우선하되, 타겟이 가까우면 내려가는 것도 검사.

			for(int y = pos.y ; upDownRange.min <= y ; y --)
			{
				EstimatePosition(pos.x, y);
			}
			
			for(int y = pos.y+1 ; y <= upDownRange.max ; y ++)
			{
				EstimatePosition(pos.x, y);
			}
		}

		void EstimatePosition(int x, int y)
		{
			int priority;
			if(y == targetPos.y)
			{
				priority = Mathf.Abs(x - targetPos.x);
			}                      
			else if(y < targetPos.y)
			{
				// Rows above the target cost 100 if they are at or below the guard and 200 if
				// above it; e.g. guard y=5, target y=8, candidate y=6 scores 100+2=102.
				priority = guardPos.y <= y ? 100 : 200;
				priority += Mathf.Abs(y - targetPos.y);
			}
			else
			{
				// Rows below the target cost 100 only if they are above the guard, otherwise 200.
				priority = y < guardPos.y ? 100 : 200;
				priority += Mathf.Abs(y - targetPos.y);
			}
			if(x == guardPos.x)
			{
				//우선순위를 결정할 보간치 8보다 작아야합니다.
				priority -= 8;
			}


			if(priority < minPriority)
			{
				minPriority = priority;
				DecisionPos = new PointI(x, y);
				
				//Hold도 없는 한편, 동일한 경우에도 없음.
				if(guardPos.x == x)
				{
					// The guard's own tile also reaches here (x and y equal) and yields Up, since
					// Hold is never chosen by the estimator.
					decision = guardPos.y < y ? Decision.Down : Decision.Up;
				}
				else
				{
					decision = guardPos.x < x ? Decision.Right : Decision.Left;
				}
			}
		}

		void Act(Decision d)
		{
			switch(d)
			{
				case Decision.Left:	guard.CommandLeft();	break;
				case Decision.Right:	guard.CommandRight();	break;
				case Decision.Up:	guard.CommandUp();	break;
				case Decision.Down:	guard.CommandDown();	break;
				case Decision.Hold:	break;
			}
		}

		/// <summary>
		/// 옆끄트리까지는 갈 수 있다고 * 가정 * 한 범위를 계산합니다.
		/// </summary>
		/// <returns>The side movable range.</returns>
		/// <param name="pos">Position.</param>
		RangeI CalculateSideMovableRange(PointI pos)
		{
			RangeI result = new RangeI(pos.x, pos.x);

			//Left
			for(PointI p = pos.NextLeft ; p.x >= 0 ; p = p.NextLeft)
			{
				if(IsSideMovableTo(p.NextRight, p) == false)
				{
					break;
				}
				result.min = p.x;
			}

			//Right
			for(PointI p = pos.NextRight ; p.x < map.Blocks.Width ; p = p.NextRight)
			{
				if(IsSideMovableTo(p.NextLeft, p) == false)
				{
					break;
				}
				result.max = p.x;
			}

			return result;
		}

		/// <summary>
		/// pos 위치로 이동할 수 있으면 true를 반환하고 불가능하면 false를 반환합니다.
		/// </summary>
		/// <returns><c>true</c>, if movable was ised, <c>false</c> otherwise.</returns>
		/// <param name="pos">Position.</param>
		bool IsMovable(PointI pos)
		{
			BlockType blockType = map.Blocks[pos];
			if(blockType == BlockType.Bar || blockType == BlockType.Ladder)
			{
				return true;
			}
			else if(blockType == BlockType.Space)
			{
				PointI bottomPos = pos.NextBottom;
				// Y grows downward (NextBottom increases y), so y equal to Height means the tile
				// stands on the bottom edge of the map and counts as standing.
				if(bottomPos.y == map.Blocks.Height)
				{
					return true;	//out_of_map is a space.
				}
				BlockType bottomBlockType = map.Blocks[bottomPos];
				if(bottomBlockType == BlockType.Brick || bottomBlockType == BlockType.Solid || bottomBlockType == BlockType.Hole || bottomBlockType == BlockType.Ladder)
				{
					return true;
				}
			}

			//Solid, Brick, Hole(일반 타일을 및 구멍)
			return false;
		}

		/// <summary>
		/// 옆으로 이동할 수 있으면 true를 반환합니다. 수평 검사가 한 칸씩이라서 현재위치 상위는 검사 할 필요 없습니다.
		/// </summary>
		/// <returns><c>true</c>, if side movable to pos was ised, <c>false</c> otherwise.</returns>
		/// <param name="fromPos">From position.</param>
		/// <param name="toPos">To position.</param>
		bool IsSideMovableTo(PointI fromPos, PointI toPos)
		{
			if(occupancyMap.IsHoldable(fromPos, guard.GetMoveAspect(), false) == false)
			{
				// A guard that cannot stand still may still move sideways over a hole beneath it.
				if(map.IsHole(fromPos.NextBottom) == false)
				{
					return false;
				}
			}

			BlockType blockType = map.Blocks[toPos];
			//막타인 Hole, 사다리, 바, 공기.
			if(blockType == BlockType.Bar || blockType == BlockType.Ladder || blockType == BlockType.Hole || blockType == BlockType.Space)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// 수직으로 이동할 수 있는 끝 타일위치를 반환합니다.
		/// </summary>
		/// <returns>The up down movable range.</returns>
		/// <param name="pos">Position.</param>
		RangeI CalculateUpDownMovableRange(PointI pos)
		{
			RangeI result = new RangeI(pos.y, pos.y);
			//Top
			for(PointI p = pos.NextTop ; p.y >= 0 ; p = p.NextTop)
			{
				if(IsUpMovableTo(p.NextBottom, p) == false)
				{
					break;
				}
				result.min = p.y;
			}
			
			//Bottom
			for(PointI p = pos.NextBottom ; p.y < map.Blocks.Height ; p = p.NextBottom)
			{
				if(IsDownMovableTo(p.NextTop, p) == false)
				{
					break;
				}
				result.max = p.y;
			}
			return result;
		}

		/// <summary>
		/// 위로 이동가능여부.
		/// 관대하게 필요없는 Up이 가능해도 닿지만, 이동요도가 단층으로 떨어져있어서 이동할 수 없으면 Hold해버림.
		/// 굳이 문제될 만한건 아님
		/// </summary>
		/// <returns><c>true</c>, if up movable to pos was ised, <c>false</c> otherwise.</returns>
		/// <param name="fromPos">From position.</param>
		/// <param name="toPos">To position.</param>
		bool IsUpMovableTo(PointI fromPos, PointI toPos)
		{
			BlockType toBlockType = map.Blocks[toPos];
			if(toBlockType == BlockType.Brick || toBlockType == BlockType.Solid || toBlockType == BlockType.Hole)
			{
				return false;
			}

			BlockType fromBlockType = map.Blocks[fromPos];
			if(fromBlockType == BlockType.Ladder)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// 아래로 이동가능여부. (위->아래만 비교)
		/// pos위치에서 아래로 이동할 수 있으면 true를 반환합니다. 수직 검사가 한칸씩이라서 현재위치의 아래는 검사 할 필요 없습니다.
		/// 아래칸(toPos)이 사다리, 바, 하고, 공기에 대해서만 낙하와 상호작용이하는 건 아닙니다. 알 필요가 없습니다.
		/// </summary>
		bool IsDownMovableTo(PointI fromPos, PointI toPos)
		{
			BlockType toBlockType = map.Blocks[toPos];
			if(toBlockType == BlockType.Space || toBlockType == BlockType.Ladder || toBlockType == BlockType.Bar)
			{
				return true;
			}
			return false;
		}
		
		
		/// <summary>
		/// *성의 없는* 로드 러너.
		/// </summary>
		/// <returns>The client.</returns>
		/*private, obsolete*/
		Decision Think01()
		{
			if(runner.Pos.x < guard.Pos.x)
			{
				return Decision.Left;
			}
			else if(guard.Pos.x < runner.Pos.x)
			{
				return Decision.Right;
			}
			else if(guard.Pos.x == runner.Pos.x)
			{
				if(runner.Pos.y < guard.Pos.y)
					return Decision.Up;
				else if(guard.Pos.y < runner.Pos.y)
					return Decision.Down;
			}
			return Decision.Hold;
		}

		/// <summary>
		/// 디버그 정보 정의 및 초기화
		/// </summary>
		void PrepareDebug()
		{
			// Lines are created only once the option is on; DisplayDebugInfo is guarded by the
			// same flag and so never touches a null line.
			if(AIOptions.ShowDebug == false)
			{
				return;
			}
			if(debugDecisionText == null)
			{
				debugDecisionText = new VectorLine("DecisionText", new List<Vector3>(0), null, 1.0f, LineType.Discrete);
				debugDecisionText.SetLayer("2D");
			}
			debugDecisionText.active = AIOptions.ShowDebug;
			
			if(debugTargetline == null)
			{
				debugTargetline = VectorLine.SetLine(Color.green, Vector3.zero, Vector3.zero);
			}
			debugTargetline.active = AIOptions.ShowDebug;
			
			if(debugOccupiedPosCircle == null)
			{
				debugOccupiedPosCircle = VectorLineEx.AllocateCircle3D(31, Vector3.zero, 0.24f, new Color32(255, 0, 0, 255), 1.0f);
			}
			debugOccupiedPosCircle.active = AIOptions.ShowDebug;
			
			if(debugStateText == null)
			{
				debugStateText = new VectorLine("StateText", new List<Vector3>(0), null, 1.0f, LineType.Discrete);
			}
			debugStateText.active = AIOptions.ShowDebug;
		}
		
		/// <summary>
		/// 디버그 정보 표시, 실제 위치디텍터는 없고, Think03에서 DecisionPos가 할당되기 때문에 직관적으로 위치를 알기 힘들다.
		/// </summary>
		void DisplayDebugInfo()
		{
			if(AIOptions.ShowDebug == false)
			{
				return;
			}
			
			debugDecisionText.MakeText(lastDecision.ToString(), Coordinates.MapToWorld(guard.Pos + Coordinates.TILE_BOTTOM_OFFSET, -9.0f), 0.096f);
			debugDecisionText.Draw3D();
			debugDecisionText.SetRenderLayer("Debug");
		}


		/// <summary> Determine how to move  </summary>
		enum Decision
		{
			/// <summary> Left </summary>
			Left,
			/// <summary> Right </summary>
			Right,
			/// <summary> Up </summary>
			Up,
			/// <summary> Down </summary>
			Down,
			/// <summary> None </summary>
			Hold
		}
	}
}
