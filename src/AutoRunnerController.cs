using Melvezo;
using LodeRunner;

/// <summary>
/// Plays the runner of the title's demo stage (9001) by itself. It gives the runner controller the
/// same commands the D-pad gives it (Move, Stop), following a path to the nearest free gold; with
/// no reachable gold left the runner stands still. Owned by TitlePanelController.
/// </summary>
public class AutoRunnerController
{
    private PathFinder.Path path = new PathFinder.Path();
    private Gold targetGold;
    private PointI searchedPos;
    private bool active;

    public void Setup()
    {
        path.Steps.Clear();
        targetGold = null;
        searchedPos = TileMap.INVALID_POS;
        active = true;
    }

    public void Update()
    {
        if (!active)
        {
            return;
        }

        var controller = EntitySystem.GetInstance<RunnerController>();
        var runner = EntitySystem.GetInstance<Runner>();
        var stage = EntitySystem.GetInstance<Stage>();
        if (controller == null || runner == null || stage == null)
        {
            return;
        }
        // A cleared or failed demo stage takes no more commands.
        if (stage.StageState != StageState.Playing || !runner.IsUserControllable())
        {
            return;
        }

        PointI curPos = runner.DestPos;
        // The path is searched again when the runner reaches a new tile or its gold is gone
        // (collected, or carried off by a guard).
        if (curPos != searchedPos || !IsFreeGold(targetGold))
        {
            SearchPath(runner, curPos);
        }

        PointI nextPos = FindNextPos(curPos);
        if (targetGold == null || nextPos == curPos)
        {
            controller.Stop();
            return;
        }

        controller.Move(ToDirection(curPos, nextPos));
    }

    public void Cleanup()
    {
        var controller = EntitySystem.GetInstance<RunnerController>();
        if (controller != null)
        {
            controller.Stop();
        }

        path.Steps.Clear();
        targetGold = null;
        active = false;
    }

    private void SearchPath(Runner runner, PointI curPos)
    {
        searchedPos = curPos;
        targetGold = null;
        path.Steps.Clear();

        var pathFinder = EntitySystem.GetInstance<PathFinder>();
        var golds = EntitySystem.GetNewList<Gold>();
        if (pathFinder == null || golds == null)
        {
            return;
        }

        // Nearest gold first by tile distance; the first one with a whole path is the target.
        golds.RemoveAll(g => !IsFreeGold(g));
        golds.Sort((a, b) => a.Pos.TaxiDistance(curPos).CompareTo(b.Pos.TaxiDistance(curPos)));
        for (int i = 0; i < golds.Count; i++)
        {
            path.Aspect = runner.MoveAspect;
            // Tiles held by guards count as blocked, so the runner goes around them.
            path.GuardAware = true;
            path.CustomObstacle = TileMap.INVALID_POS;
            if (pathFinder.Search(path, curPos, golds[i].Pos))
            {
                targetGold = golds[i];
                return;
            }
        }

        path.Steps.Clear();
    }

    private PointI FindNextPos(PointI curPos)
    {
        for (var i = 0; i < path.Steps.Count - 1; i++)
        {
            if (path.Steps[i] == curPos)
                return path.Steps[i + 1];
        }

        return curPos;
    }

    private static bool IsFreeGold(Gold gold)
    {
        return gold != null && gold.IsInitialized && gold.Captor == null;
    }

    private static MoveDirection ToDirection(PointI curPos, PointI nextPos)
    {
        if (curPos.y == nextPos.y)
            return curPos.x < nextPos.x ? MoveDirection.Right : MoveDirection.Left;

        // Tile y grows downward, so a larger next y is Down.
        return curPos.y < nextPos.y ? MoveDirection.Down : MoveDirection.Up;
    }
}
