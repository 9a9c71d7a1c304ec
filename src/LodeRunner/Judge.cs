/*
 * Turns positions into game events. Each time the runner or a guard is checked, it looks up
 * entities at that tile in the shared OccupancyMap and dispatches a message for each contact it
 * finds: a catch, collected or captured gold, a touched speed buff, or a death. One call can
 * dispatch several messages. The TileMap is read only to find the bottom row.
 */
using UnityEngine;
using LodeRunner.Model;
  
namespace LodeRunner
{
  public class Judge : Melvezo.ResettableEntity
  {  
    public class RunnerDied : Melvezo.MessageBase
    {
    }
    
    public class RunnerCatched : Melvezo.MessageBase
    {
      public Guard Catcher;
    }

    public class GoldCollected : Melvezo.MessageBase
    {
      public Gold Gold;
    }

    public class GoldCaptured : Melvezo.MessageBase
    {
      public Gold Gold;
      public Guard Captor;
    }
    
    public class SpeedBuffTouched : Melvezo.MessageBase
    {
      public SpeedBuff SpeedBuff;
    }
    
    [Melvezo.Injection]
    TileMap map = null;
    [Melvezo.Injection]
    OccupancyMap occupancyMap = null;
    
    public Judge()
    {
    }
    
    protected override bool OnSetup()
    {
      return true;
    }
    
    protected override void OnCleanup()
    {
    }
    
    public void CheckPosition(Runner runner)
    {
      // The checks below are independent and run in this order, so the runner can be caught and
      // also collect gold or a buff in the same call.
      var guard = occupancyMap.GetEntityAt<Guard>(runner.TilePos);
      if(guard != null && guard.IsRunnerCatchable())
        new RunnerCatched{ Catcher = guard}.Dispatch();
      
      var gold = CheckCatching<Gold>(runner);
      if(gold != null)
        new GoldCollected{Gold = gold}.Dispatch();
      
      var speedBuff = CheckCatching<SpeedBuff>(runner);
      if(speedBuff != null)
        new SpeedBuffTouched{SpeedBuff = speedBuff}.Dispatch();
      
      // Reaching the last row of the map (Size.y - 1) counts as death; for example, on a map 16
      // tiles tall, that is TilePos.y == 15.
      if(runner.TilePos.y == map.Data.Size.y - 1)
        new RunnerDied().Dispatch();
    }
    
    public void CheckPosition(Guard guard)
    {
      var colRunner = occupancyMap.GetEntityAt<Runner>(guard.TilePos);
      // Unlike the runner-side check, this one skips a runner whose IsExiting() is true.
      if(colRunner != null && guard.IsRunnerCatchable() && !colRunner.IsExiting())
        new RunnerCatched{ Catcher = guard}.Dispatch();

      if(guard.IsGoldCapturable() && occupancyMap.IsThere<Gold>(guard.TilePos))
      {    
        new GoldCaptured{
          Gold = occupancyMap.GetEntityAt<Gold>(guard.TilePos), 
          Captor = guard
        }.Dispatch();
      }
    }
    
    /// <summary>
    /// Looks at the runner's own tile first and then the tile above (NextTop), and returns the
    /// first entity whose IsTouched accepts the runner's exact Pos. Being in the same tile is not
    /// enough, and it returns null if neither tile has a touching entity.
    /// </summary>
    T CheckCatching<T>(Runner runner) where T:class, ICatchableMapEntity
    {    
      var entity = occupancyMap.GetEntityAt<T>(runner.TilePos);
      if(entity != null && entity.IsTouched(runner.Pos))
        return entity;
        
      entity = occupancyMap.GetEntityAt<T>(runner.TilePos.NextTop);
      if(entity != null && entity.IsTouched(runner.Pos))
        return entity;
        
      return null;
    }
    
  }
}
