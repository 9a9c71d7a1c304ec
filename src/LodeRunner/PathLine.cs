/*
 * Draws a PathFinder.Path as a red Vectrosity line through tile centres in world space, plus a
 * second point-style line. Both lines are allocated on the first UpdatePath, so Show must not be
 * called before it, and Cleanup destroys them.
 */
using Vectrosity;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
public class PathLine
{
	public PathFinder.Path Path;
	public VectorLine Line;
	public VectorLine PointLine;

	public PathLine()
	{
	}

	public void Cleanup()
	{
		VectorLine.Destroy(ref Line);
		VectorLine.Destroy(ref PointLine);
	}

	public void UpdatePath(PathFinder.Path path_)
	{
		Path = path_;
		if (Line == null)
			Prepare();

		Line.points3.Clear();
		PointLine.points3.Clear();
		for (int i = 0; i < Path.Steps.Count; ++i)
		{
			// Tile coordinates are shifted to the tile centre before converting to world space at
			// depth -9.
			Vector2 map = Path.Steps[i].ToVector2() + Coordinates.TILE_CENTER_OFFSET;
			Vector3 p = Coordinates.MapToWorld(map, -9.0f);
			Line.points3.Add(p);
		}
			
	}

	public void Show(bool value)
	{
		Line.active = value;
		PointLine.active = value;
		if (value)
		{
			Line.Draw3D();
			PointLine.Draw3D();
		}
	}

	void Prepare()
	{
		Line = VectorLineEx.AllocateLine3D(0, 5.0f, LineType.Continuous, Joins.None);
		Line.color = new Color32(192, 0, 0, 255);
		Line.joins = Joins.Weld;
		Line.SetLayer("2D");

		PointLine = VectorLineEx.AllocateLine3D(7, 1.0f, LineType.Points, Joins.None);
		PointLine.color = new Color32(255, 0, 0, 255);
		PointLine.SetLayer("2D");
	}
}
}
