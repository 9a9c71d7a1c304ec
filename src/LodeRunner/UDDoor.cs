/*
 * Runs a door tile that opens for a while when a UDDoorSwitch fires. Its state machine sets the
 * tile's block type in the TileMap. The tile is Solid while Closed or Closing and becomes Space
 * when the opening animation raises its "Passable" event. Animator callbacks drive both
 * animation-based transitions: the Passable event ends Opening, and the end of the Closing clip
 * ends Closing. While Opened, each Update waits out UDDoorOpenTime and any runner or guard still
 * using the tile. It then dispatches UpLifted and closes. Positioned is dispatched once at setup.
 */
using UnityEngine;
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
  public class UDDoor : Melvezo.EntityBase, IActiveMapEntity, Melvezo.IEntityUpdate
  {
    public class Positioned : Melvezo.MessageBase
    {    
      public Melvezo.PointI Pos;
    }
    
    public class UpLifted : Melvezo.MessageBase
    {    
      public Melvezo.PointI Pos;
    }
    
    public Melvezo.PointI Pos;
    
    enum State
    {
      Closed,
      Opening,
      Opened,
      Closing,
    }
    
    [Melvezo.Injection]
    LightEnv lightEnv = null;
    [Melvezo.Injection]
    TileMap map = null;
    [Melvezo.Injection]
    Moderator moderator = null;
    [Melvezo.Injection]
    OccupancyMap occupancyMap = null;
    [Melvezo.Injection]
    Runner runner = null;
    
    [Melvezo.PrefabPool(Prefab="UDDoor", Parent="2DRoot/StageOrigin")]
    Transform tr = null;
    [Melvezo.PrefabPool(Prefab="UDDoor")]
    Animator animator = null;
    
    
    Melvezo.FSM<State> fsm = new Melvezo.FSM<State>();
    
    public UDDoor()
    {
    }
    
    public void Setup(Melvezo.PointI pos)
    {
      BeginSetup();
      
      Pos = pos;
      // The door registers itself in the OccupancyMap, and OnCleanup removes it again.
      occupancyMap.Occupy(this, Pos);
      
      tr.name = "UDDoor";
      tr.localPosition = Coordinates.TileToWorld(Pos, -1f);
      tr.gameObject.SetActive(true);
      
      tr.SetColorRecusive(lightEnv.DarkColor);
      tr.SetOrderFromZRecursive(-10);
      
      Melvezo.AnimationAssistant.SetReceiver(animator, this);
      Melvezo.MechanimStateAssistant.SetReceiver(animator, this);
      
      // positionedMsg is a static instance shared by every door, so its Pos is overwritten just
      // before each dispatch.
      positionedMsg.Pos = pos;
      positionedMsg.Dispatch();
      
      fsm.Setup(this, State.Closed);
      
      EndSetup();
    }
    
    protected override void OnCleanup()
    {
      fsm.Cleanup();
      occupancyMap.Unoccupy(this);
    }
    
    public override void Update()
    {
      fsm.Update();
    }
    
    [Melvezo.Handler]
    void Handler(UDDoorSwitch.Activated msg)
    {
      // A switch press opens a closed door. On an already open door, it restarts the open timer
      // and so keeps the door open longer. Presses during Opening or Closing are ignored.
      if(fsm.CurrentState == State.Closed)
        fsm.SwitchTo(State.Opening);
      else if (fsm.CurrentState == State.Opened)
        fsm.ResetStateBeginTime();
    }

    [Melvezo.Handler(Filter.This)]
    void Handler(Melvezo.MechanimStateAssistant.ClipCompleted msg)
    {
      if(msg.IsState("Closing"))
        fsm.SwitchTo(State.Closed);
    }

    [Melvezo.Handler(Filter.This)]
    void Handler(Melvezo.AnimationAssistant.EventHappened msg)
    {
      var eventName = msg.Event.stringParameter;
      if(eventName == "Passable")
      {
        fsm.SwitchTo(State.Opened);
      }
    }

    [FSM]
    void Closed(Melvezo.Initializing e)
    {
      animator.Play("Closed");
    }
    
    [FSM]
    void Closed(Melvezo.BeginState e)
    {
      // Making the tile Solid when Closed begins covers the first entry at setup too, so a new
      // door starts blocking.
      map.Blocks[Pos] = BlockType.Solid;
    }
    
    [FSM]
    void Opening(Melvezo.BeginState e)
    {    
      animator.Play("Opening");
      DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3("ExecuteDoor", Coordinates.TileToWorld(Pos));

      ShowActivationFx();
    }
    
    [FSM]
    void Opening(Melvezo.EndState e)
    {
      // The tile becomes Space only on leaving Opening, which happens when the animation's
      // Passable event switches to Opened, not when opening starts.
      map.Blocks[Pos] = BlockType.Space;
    }
    
    [FSM]
    void Opened(Melvezo.Updating e)
    {
      // Every check below must pass in the same frame before the door closes. Any blocker only
      // postpones closing to a later Update, because the state stays Opened.
      if(fsm.StateElapsedTime < StageOptions.UDDoorOpenTime)
        return;
      
      if(Coordinates.IsMovingInOut(Pos, runner.Pos, runner.DestPos))
        return;
        
      // If the runner is in the door tile and the path above is blocked for the runner's
      // MoveAspect, the door stays open.
      if(Coordinates.IsOnTile(Pos, runner.Pos, runner.DestPos)
        && occupancyMap.IsPathBlocked(Pos.NextTop, runner.MoveAspect, true))
        return;
        
      if(moderator.IsOccupiedByGuard(Pos))
        return;

      // The same moving-in/out and blocked-above checks as for the runner are applied to a guard
      // in the tile.
      var guard = occupancyMap.GetEntityAt<Guard>(Pos);
      if(guard != null)
      {
        if(Coordinates.IsMovingInOut(Pos, guard.Pos, guard.DestPos))
          return;
          
        if(Coordinates.IsOnTile(Pos, guard.Pos, guard.DestPos)
          && occupancyMap.IsPathBlocked(Pos.NextTop, guard.GetMoveAspect(), true))
          return;
      }
        
      DispatchUpLifted();
        
      fsm.SwitchTo(State.Closing);
    }
    
    [FSM]
    void Closing(Melvezo.BeginState e)
    {
      animator.Play("Closing");
      DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3("ExecuteDoor", Coordinates.TileToWorld(Pos));
      // The tile turns Solid at the start of Closing rather than when the clip ends. Entities are
      // handled by the UpLifted message dispatched just before.
      map.Blocks[Pos] = BlockType.Solid;
      
      ShowActivationFx();
    }
    
    void ShowActivationFx()
    {
    }

    /// <summary>
    /// Reuses the shared static upLiftedMsg and sets Pos before dispatching.
    /// </summary>
    void DispatchUpLifted()
    {
      upLiftedMsg.Pos = Pos;
      upLiftedMsg.Dispatch();
    }
    
    static Positioned positionedMsg = new Positioned();
    static UpLifted upLiftedMsg = new UpLifted();  

  }
}
