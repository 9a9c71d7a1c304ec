/*
 * Runs an A* search over the TileMap grid for a moving entity. OnSetup allocates one pooled Node
 * per tile; every Search rebuilds each node's edges from the current blocks and occupancy (climb,
 * fall, walk, and jumps or hops when the MoveAspect allows), then expands nodes from a priority
 * queue keyed by steps taken plus Manhattan distance to the target. If the target is not reached
 * within the step cap, the node SelectBest kept is used instead, and Finish writes the
 * start-to-node chain into Path.Steps and drops intermediate free-fall cells. Subclasses hook
 * SkipNode, SelectBest and Finish to cap steps or turns.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
public class PathFinder : ResettableEntity
{
	/// <summary>
	/// One request and its result: the caller sets Aspect, GuardAware and CustomObstacle, Search
	/// fills the endpoints, Found and Steps; Steps is reused across searches.
	/// </summary>
	public class Path
	{
		public PointI StartPos;
		public PointI TargetPos;
		public MoveAspect Aspect;
		public bool GuardAware;
		public PointI CustomObstacle;
		public bool Found;
		public PointIList Steps = new PointIList();
	}

	/// <summary>
	/// Per-tile search state; Priority is DistanceFrom plus DistanceTo, and From links back toward
	/// the start.
	/// </summary>
	public class Node
	{
		public PointI Pos;
		public List<Node> AdjacentNodes = new List<Node>();

		/// <summary>
		/// Visited means queued at least once in this search, not that the node is finished.
		/// </summary>
		public bool Visited;
		public Node From;
		public int Priority;
		public int DistanceFrom;
		public int DistanceTo;

		public Node()
		{
		}

		public void Reset()
		{
			Pos = PointI.Zero;
			AdjacentNodes.Clear();
			Visited = false;
			From = null;
			Priority = DistanceFrom = DistanceTo = 0;
		}

		/// <summary>
		/// Clears edges only; PrepareNodes resets Visited and From separately.
		/// </summary>
		public void MakeAllBlocked()
		{
			AdjacentNodes.Clear();
		}
	}

	/// <summary>
	/// Caps both dequeues per search and the chain length BuildSteps will accept.
	/// </summary>
	public const int MAX_SEARCH_STEP = 1000;

	[Injection]
	TileMap map;

	[Injection]
	OccupancyMap occupancyMap;

	List2D<Node> nodes = new List2D<Node>();
	Melvezo.PriorityQueue<int, Node> queue = new Melvezo.PriorityQueue<int, Node>();

	public PathFinder()
	{
	}

	public Path CurPath { get; private set; }

	protected override bool OnSetup()
	{
		nodes.SetSize(map.Blocks.Size);
		for (int y = 0; y < nodes.Height; ++y)
		{
			for (int x = 0; x < nodes.Width; ++x)
			{
				// Nodes come from the shared pool and are reset, so nothing carried by a pooled
				// instance leaks into a search.
				nodes[x, y] = SpawnNode();
				nodes[x, y].Pos = new PointI(x, y);
			}
		}

		queue.Clear();
		return true;
	}

	protected override void OnCleanup()
	{
		for (int y = 0; y < nodes.Height; ++y)
		{
			for (int x = 0; x < nodes.Width; ++x)
			{
				DespawnNode(nodes[x, y]);
			}
		}
		nodes.Clear();
	}

	/// <summary>
	/// Stores path as CurPath, which every helper reads; on a false result Steps still holds the
	/// route to the best node reached.
	/// </summary>
	public bool Search(Path path, PointI startPos, PointI targetPos)
	{
		CurPath = path;
		CurPath.StartPos = startPos;
		CurPath.TargetPos = targetPos;
		CurPath.Found = false;

		Search();
		return CurPath.Found;
	}

	/// <summary>
	/// if guard moved / digged, adjust before node to standable node.
	/// </summary>
	protected Node BacktrackStandableNode(Node node)
	{
		// Walks back along From to the first node with footing per the occupancy map, stopping at
		// the start node if none has.
		for (; !occupancyMap.IsStandable(node.Pos) && node.From != null; node = node.From)
		{
		}
		return node;
	}

	protected virtual bool SkipNode(Node node)
	{
		return false;
	}

	protected virtual Node SelectBest(Node rhs, Node lhs)
	{
		// Keeps whichever is nearer the target by Manhattan distance; on a tie the second
		// argument, the newly dequeued node, wins.
		return rhs.DistanceTo < lhs.DistanceTo ? rhs : lhs;
	}

	protected virtual void Finish(Node bestNode)
	{
		CurPath.Found = (bestNode.Pos == CurPath.TargetPos);

		BuildSteps(bestNode);
		RefineStep();
	}

	private Node SpawnNode()
	{
		Node node = GameSystem.Pool.Spawn<Node>();
		node.Reset();
		return node;
	}

	private void DespawnNode(Node node)
	{
		GameSystem.Pool.Despawn(node);
	}

	/// <summary>
	/// Resets every node and rebuilds its edges for the current CurPath settings.
	/// </summary>
	private void PrepareNodes()
	{
		for (int y = 0; y < nodes.Height; ++y)
		{
			for (int x = 0; x < nodes.Width; ++x)
			{
				var cur = new PointI(x, y);

				var node = nodes[cur];
				node.Visited = false;
				node.From = null;
				node.MakeAllBlocked();

				// The start tile is exempt from blocking so the search can begin where the entity
				// already stands, even in a hole or beside a guard.
				if (CurPath.StartPos != cur && (occupancyMap.IsPathBlocked(cur, CurPath.Aspect, CurPath.GuardAware) || IsObstacle(cur)))
					continue;

				BlockType curRawType = map.Blocks[cur];
				MoveAspect aspect = CurPath.Aspect;

				// Holes on the start row become traversable, letting the entity move along that
				// row through them.
				if (y == CurPath.StartPos.y)
					aspect |= MoveAspect.MovableInHole;

				PointI top_ = cur.NextTop;
				PointI bottom_ = cur.NextBottom;
				PointI left_ = cur.NextLeft;
				PointI right_ = cur.NextRight;

				// top
				if (0 < y && curRawType == BlockType.Ladder &&
					occupancyMap.IsPathOpened(top_, aspect, CurPath.GuardAware) && !IsObstacle(top_))
				{
					node.AdjacentNodes.Add(nodes[top_]);
				}

				// bottom
				if (y + 1 < nodes.Height && occupancyMap.IsPathOpened(bottom_, aspect, CurPath.GuardAware) && !IsObstacle(bottom_))
					node.AdjacentNodes.Add(nodes[bottom_]);

				// left
				if (0 < x && IsHoldable(cur, aspect) && occupancyMap.IsPathOpened(left_, aspect, CurPath.GuardAware) && !IsObstacle(left_))
					node.AdjacentNodes.Add(nodes[left_]);

				// right
				if (x + 1 < nodes.Width && IsHoldable(cur, aspect) &&
					occupancyMap.IsPathOpened(right_, aspect, CurPath.GuardAware) && !IsObstacle(right_))
				{
					node.AdjacentNodes.Add(nodes[right_]);
				}

				// for gordo, jump left, jump right
				if ((aspect & MoveAspect.Jumpable) != 0)
				{
					// A jump crosses one unsupported tile to land two away: both ends must be
					// walkable and holdable, the middle not, and holes count as passable gaps
					// here.
					MoveAspect jump = aspect | MoveAspect.MovableInHole;

					PointI leftLeft = left_.NextLeft, rightRight = right_.NextRight;
					if (0 <= leftLeft.x && IsWalkable(cur, aspect) &&
						IsWalkable(leftLeft, aspect) &&
						IsHoldable(cur, jump) && !IsHoldable(left_, jump) && IsHoldable(leftLeft, jump) &&
						occupancyMap.IsPathOpened(left_, jump, CurPath.GuardAware) &&
						occupancyMap.IsPathOpened(leftLeft, jump, CurPath.GuardAware) && !IsObstacle(left_) &&
						!IsObstacle(leftLeft))
					{
						node.AdjacentNodes.Add(nodes[leftLeft]);
					}

					if (rightRight.x < nodes.Width && IsWalkable(cur, aspect) &&
						IsWalkable(rightRight, aspect) &&
						IsHoldable(cur, jump) && !IsHoldable(right_, jump) && IsHoldable(rightRight, jump) &&
						occupancyMap.IsPathOpened(right_, jump, CurPath.GuardAware) &&
						occupancyMap.IsPathOpened(rightRight, jump, CurPath.GuardAware) && !IsObstacle(right_) &&
						!IsObstacle(rightRight))
					{
						node.AdjacentNodes.Add(nodes[rightRight]);
					}
				}

				// for gordo, hop left, hop right
				if ((aspect & MoveAspect.Hoppable) != 0 && IsHoldable(cur, aspect))
				{
					PointI leftTop = left_.NextTop;
					if (0 < x && 0 < y &&
						!IsHoldable(top_, aspect) && IsHoldable(leftTop, aspect) &&
						occupancyMap.IsPathOpened(top_, aspect, CurPath.GuardAware) &&
						occupancyMap.IsPathOpened(leftTop, aspect, CurPath.GuardAware) && !IsObstacle(top_) &&
						!IsObstacle(leftTop))
					{
						node.AdjacentNodes.Add(nodes[leftTop]);
					}

					PointI leftBottom = left_.NextBottom;
					if (0 < x && y + 1 < nodes.Height &&
						!IsHoldable(left_, aspect) && IsHoldable(leftBottom, aspect) &&
						occupancyMap.IsPathOpened(left_, aspect, CurPath.GuardAware) &&
						occupancyMap.IsPathOpened(leftBottom, aspect, CurPath.GuardAware) && !IsObstacle(left_) &&
						!IsObstacle(leftBottom))
					{
						node.AdjacentNodes.Add(nodes[leftBottom]);
					}

					PointI rightTop = right_.NextTop;
					if (x + 1 < nodes.Width && 0 < y &&
						!IsHoldable(top_, aspect) && IsHoldable(rightTop, aspect) &&
						occupancyMap.IsPathOpened(top_, aspect, CurPath.GuardAware) &&
						occupancyMap.IsPathOpened(rightTop, aspect, CurPath.GuardAware) && !IsObstacle(top_) &&
						!IsObstacle(rightTop))
					{
						node.AdjacentNodes.Add(nodes[rightTop]);
					}

					PointI rightBottom = right_.NextBottom;
					if (x + 1 < nodes.Width && y + 1 < nodes.Height &&
						!IsHoldable(right_, aspect) && IsHoldable(rightBottom, aspect) &&
						occupancyMap.IsPathOpened(right_, aspect, CurPath.GuardAware) &&
						occupancyMap.IsPathOpened(rightBottom, aspect, CurPath.GuardAware) && !IsObstacle(right_) &&
						!IsObstacle(rightBottom))
					{
						node.AdjacentNodes.Add(nodes[rightBottom]);
					}
				}
			}
		}
	}

	private Node PrepareSearch()
	{
		PrepareNodes();

		queue.Clear();

		Node bestNode = nodes[CurPath.StartPos];
		// The start node enters with DistanceFrom 0 and no parent and is the initial best.
		QueueNode(bestNode, null);
		return bestNode;
	}

	private void QueueAdjustNodes(Node node)
	{
		for (int i = 0; i < node.AdjacentNodes.Count; ++i)
			QueueNode(node.AdjacentNodes[i], node);
	}

	void Search()
	{
		Node bestNode = PrepareSearch();

		int stepCount = 0;
		// Pre-increment means at most MAX_SEARCH_STEP - 1 dequeues; with 1000 the loop body runs
		// for stepCount 1..999.
		while (!queue.IsEmpty && ++stepCount < MAX_SEARCH_STEP)
		{
			var current = queue.DequeueValue();
			if (current.Pos == CurPath.TargetPos)
			{
				bestNode = current;
				break;
			}

			// Skipped nodes are neither candidates for best nor expanded.
			if (SkipNode(current))
				continue;

			bestNode = SelectBest(bestNode, current);
			QueueAdjustNodes(current);
		}

		if (MAX_SEARCH_STEP <= stepCount)
		{
			Debug.LogWarning("PathFinder.Search(): Give up with stepCount:" + MAX_SEARCH_STEP);
		}

		Finish(bestNode);
	}

	/// <summary>
	/// A first visit computes the heuristic and enqueues; a revisit by a shorter route re-parents
	/// the node and Promote moves it from its old priority. Queued at DistanceFrom 6 and DistanceTo
	/// 4 (priority 10), a parent at distance 3 gives 4 and priority 8. Returns false when the route
	/// is no shorter.
	/// </summary>
	private bool QueueNode(Node node, Node from)
	{
		if (node.Visited)
		{
			if (node.DistanceFrom <= from.DistanceFrom + 1)
				return false;

			int oldPriority = node.Priority;
			node.From = from;
			node.DistanceFrom = from.DistanceFrom + 1;
			node.Priority = node.DistanceFrom + node.DistanceTo;
			queue.Promote(oldPriority, node, node.Priority);
		}
		else
		{
			node.Visited = true;
			node.From = from;
			node.DistanceFrom = (from != null) ? from.DistanceFrom + 1 : 0;
			node.DistanceTo = node.Pos.TaxiDistance(CurPath.TargetPos);
			node.Priority = node.DistanceFrom + node.DistanceTo;
			queue.Enqueue(node.Priority, node);
		}
		return true;
	}

	bool IsObstacle(PointI pos)
	{
		return (CurPath.CustomObstacle == pos);
	}

	/// <summary>
	/// Walkable means footing below, not the bottom row, and not mid-ladder (ladder over ladder).
	/// </summary>
	bool IsWalkable(PointI pos, MoveAspect aspect)
	{
		PointI bottom_ = pos.NextBottom;
		if (nodes.Height <= bottom_.y)
			return false;

		bool standable = IsStandable(pos, aspect);
		if (!standable)
			return false;

		BlockType curRawType = map.Blocks[pos];

		BlockType bottomRawType = map.Blocks[bottom_];
		if (curRawType == BlockType.Ladder && bottomRawType == BlockType.Ladder)
			return false;

		return true;
	}

	bool IsHoldable(PointI pos, MoveAspect aspect)
	{
		BlockType type = map.Blocks[pos];
		if (type == BlockType.Bar || type == BlockType.Ladder)
			return true;

		return IsStandable(pos, aspect);
	}

	/// <summary>
	/// Unlike the occupancy map's check, the bottom row has footing, and a Hole below counts when a
	/// guard fills it, when the aspect lacks MovableInHole, or at the start with HoldableAboveHole;
	/// a guard below counts with GuardAware and MovableAboveActiveGuard.
	/// </summary>
	bool IsStandable(PointI pos, MoveAspect aspect)
	{
		PointI under = pos.NextBottom;
		if (nodes.Height <= under.y)
			return true;

		BlockType underType = map.Blocks[under];
		if (underType == BlockType.Brick || underType == BlockType.Solid || underType == BlockType.Ladder)
			return true;

		if (underType == BlockType.Hole)
		{
			if (occupancyMap.IsThere<Guard>(under))
				return true;

			if ((aspect & MoveAspect.MovableInHole) == 0)
				return true;

			if (pos == CurPath.StartPos && (aspect & MoveAspect.HoldableAboveHole) != 0)
				return true;
		}

		if (CurPath.GuardAware && (aspect & MoveAspect.MovableAboveActiveGuard) != 0 && occupancyMap.IsThere<Guard>(under))
			return true;

		return false;
	}

	void BuildSteps(Node lastNode)
	{
		int count = 0;
		// First pass only counts the chain so Steps can be sized before filling.
		for (Node node = lastNode; node != null && count < MAX_SEARCH_STEP; ++count, node = node.From)
		{
		}

		if (count >= MAX_SEARCH_STEP)
		{
			Debug.LogError("PathFinder.BuildSteps(): Path Too Long: " + count);
			// An over-long chain leaves Steps as the previous search left it.
			return;
		}

		PointIList steps = CurPath.Steps;
		steps.Clear();
		steps.Fill(count);

		int index = count - 1;
		// Filled back to front so Steps[0] is the start and the last entry is lastNode.
		for (Node node = lastNode; node != null; node = node.From)
		{
			steps[index] = node.Pos;
			index -= 1;
		}
	}

	/// <summary>
	/// Removes the middle of three vertically aligned, downward steps when the middle is not a Bar
	/// or Ladder and the lower is not a Ladder. (3,2),(3,3),(3,4),(3,5) over Space becomes
	/// (3,2),(3,4),(3,5), then (3,2),(3,5).
	/// </summary>
	void RefineStep()
	{
		PointIList steps = CurPath.Steps;

		for (int i = 0; i < steps.Count - 2; ++i)
		{
			var pos0 = steps[i];
			var pos1 = steps[i + 1];
			var pos2 = steps[i + 2];

			if (pos0.x != pos1.x || pos1.x != pos2.x)
				continue;

			if (pos0.y > pos1.y || pos1.y > pos2.y)
				continue;

			BlockType block1 = map.Blocks[pos1];
			BlockType block2 = map.Blocks[pos2];
			if (block1 != BlockType.Bar && block1 != BlockType.Ladder && block2 != BlockType.Ladder)
			{
				steps.RemoveAt(i + 1);
				// Steps back so the same window is tested again after the removal.
				i -= 1;
			}
		}
	}
}

/// <summary>
/// output path can contains hole segment
/// </summary>
public class StepLimitPathFinder : PathFinder
{
	/// <summary>
	/// Nodes more than MaxStep steps from the start are not expanded, and the result is backed up
	/// to a tile with footing.
	/// </summary>
	public int MaxStep { get; set; }

	public StepLimitPathFinder() : base()
	{
	}

	protected override bool SkipNode(Node node)
	{
		return node.DistanceFrom > MaxStep;
	}

	protected override void Finish(Node bestNode)
	{
		Node node = BacktrackStandableNode(bestNode);
		base.Finish(node);
	}
}

/// <summary>
/// Limits direction changes along a route and prefers ending on the target's row.
/// </summary>
public class TurnLimitPathFinder : PathFinder
{
	[Injection]
	TileMap tileMap;

	/// <summary>
	/// Turns taken to reach each tile along its current From chain, written when the node is
	/// dequeued.
	/// </summary>
	List2D<int> turnCounts = new List2D<int>();

	public TurnLimitPathFinder() : base()
	{
	}

	public int MaxTurn { get; set; }

	protected override bool OnSetup()
	{
		if (!base.OnSetup())
			return false;

		turnCounts.SetSize(tileMap.Blocks.Size);
		for (int y = 0; y < turnCounts.Height; ++y)
		{
			for (int x = 0; x < turnCounts.Width; ++x)
			{
				turnCounts[x, y] = 0;
			}
		}
		return true;
	}

	protected override void OnCleanup()
	{
		turnCounts.Clear();
		base.OnCleanup();
	}

	protected override bool SkipNode(Node node)
	{
		// The parent was dequeued before expanding this node, so its count is already set. Along
		// (0,0),(1,0),(2,0),(2,1) the last step changes direction, giving 1 turn.
		if (node.From == null || node.From.From == null)
		{
			turnCounts[node.Pos] = 0;
		}
		else
		{
			bool newTurn = ((node.From.From.Pos - node.From.Pos) != (node.From.Pos - node.Pos));
			turnCounts[node.Pos] = turnCounts[node.From.Pos] + (newTurn ? 1 : 0);
		}
		return turnCounts[node.Pos] > MaxTurn;
	}

	protected override Node SelectBest(Node rhs, Node lhs)
	{
		// Prefers the node whose row is nearer the target row, then the smaller DistanceTo; unlike
		// the base version, ties keep the current best.
		int targetY = CurPath.TargetPos.y;
		int rhsY = Mathf.Abs(targetY - rhs.Pos.y);
		int lhsY = Mathf.Abs(targetY - lhs.Pos.y);
		if (lhsY < rhsY)
			return lhs;

		if (lhsY > rhsY)
			return rhs;

		return (lhs.DistanceTo < rhs.DistanceTo) ? lhs : rhs;
	}

	protected override void Finish(Node bestNode)
	{
		Node node = BacktrackStandableNode(bestNode);
		base.Finish(node);
	}
}
}
