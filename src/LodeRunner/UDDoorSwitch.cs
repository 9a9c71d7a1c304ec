/*
 * Runs a floor switch that opens doors. When the runner stays idle on it for SwapperWaitingTime,
 * it dispatches UDDoorSwitch.Activated, which UDDoor instances handle. It then goes dark. The same
 * message also puts this switch into NotReady when it arrives from elsewhere. NotReady lasts at
 * least UDDoorOpenTime and also depends on when the runner stepped off. Leaving NotReady starts a
 * coroutine chore that fades the light back in.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
  public class UDDoorSwitch : Melvezo.EntityBase, IActiveMapEntity, Melvezo.IEntityUpdate
  {
    public class Activated : Melvezo.MessageBase {}
    
    public Melvezo.PointI Pos;
    
    enum State
    {
      Ready,
      Activating,
      NotReady,
    }
    
    [Melvezo.Injection]
    LightEnv lightEnv = null;
    [Melvezo.Injection]
    Runner runner = null;
    [Melvezo.Injection]
    OccupancyMap occupancyMap = null;
    
    [Melvezo.PrefabPool(Prefab="UDDoorSwitch", Parent="2DRoot/StageOrigin")]
    Transform tr = null;
    [Melvezo.PrefabPool(Prefab="UDDoorSwitch")]
    tk2dSprite sprite = null;
    [Melvezo.PrefabPool(Prefab="UDDoorSwitch", ChildPath="Light")]
    tk2dSprite lightSprite = null;
    
    [Melvezo.Part]
    BlockTopLight blockTopLight = null;

    Melvezo.FSM<State> fsm = new Melvezo.FSM<State>();
    /// <summary>
    /// Holds 0 while the runner is on the switch. Otherwise it holds the Time.time at which the
    /// runner was first seen off it.
    /// </summary>
    float runnerOutTime;
    /// <summary>
    /// Created on first need and reused for later re-arms; OnCleanup releases it.
    /// </summary>
    Melvezo.Chore lightActivatingChore = null;
    ParticlePlayground.PlaygroundParticlesC activatingFx = null;
    /// <summary>
    /// A per-switch message instance, reused for every dispatch.
    /// </summary>
    Activated activatedMsg = new Activated();
    
    const string ON_SPRITE = "T01_L2_Special_DoorOpen_ON";
    const string OFF_SPRITE = "T01_L2_Special_DoorOpen_OFF";
    
    public UDDoorSwitch()
    {
    }
    
    public void Setup(Melvezo.PointI pos)
    {
      BeginSetup();
      
      Pos = pos;
      occupancyMap.Occupy(this, Pos);
    
      blockTopLight.Setup(pos, lightSprite);
      
      tr.name = "UDDoorSwitch";
      tr.localPosition = Coordinates.TileToWorld(Pos, -1.1f);
      tr.gameObject.SetActive(true);
      
      Melvezo.Tk2DAssistant.SetReceiver(tr, this);
      sprite.FlipX = sprite.FlipY = false;
      sprite.color = lightEnv.DarkColor;
      sprite.SetOrderFromZ(-10f);
    
      fsm.Setup(this, State.Ready);
      
      EndSetup();
    }
    
    protected override void OnCleanup()
    {
      Melvezo.Smart.Cleanup(ref lightActivatingChore);
      Melvezo.PlaygroundEx.Stop(ref activatingFx);

      occupancyMap.Unoccupy(this);
      fsm.Cleanup();
    }
    
    public override void Update()
    {
      fsm.Update();
    }

    [Melvezo.Handler]
    void Handler(Activated msg)
    {
      // Any Activated message that reaches this handler forces NotReady, except while this switch
      // is charging.
      if(fsm.CurrentState == State.Activating)
        return;
        
      fsm.SwitchTo(State.NotReady);
    }
    
    [FSM]
    void Ready(Melvezo.Initializing e)
    {
      var passable = occupancyMap.IsPassable(Pos.NextTop);
      blockTopLight.SetLight(passable);
    }
    
    [FSM]
    void Ready(Melvezo.BeginState e)
    {
      sprite.SetSprite(ON_SPRITE);
      lightSprite.SetActive(true);
    }
    
    [FSM]
    void Ready(Melvezo.Updating e)
    {
      if(Coordinates.IsOnSwitch(runner.Pos, Pos) && runner.IsIdle())
        fsm.SwitchTo(State.Activating);
    }
    
    [FSM]
    void Activating(Melvezo.BeginState e)
    {
      DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3("SwitchReady", Coordinates.TileToWorld(Pos));

      activatingFx = PlayFX("FX_SpecialTile_Charge");
    }
    
    [FSM]
    void Activating(Melvezo.Updating e)
    {
      // A cancelled charge goes back to Ready with a cancel effect and stops the charge sound.
      if(!Coordinates.IsOnSwitch(runner.Pos, Pos) || !runner.IsIdle())
      {
        DarkTonic.MasterAudio.MasterAudio.StopAllOfSound("SwitchReady");
        PlayFX("FX_SpecialTile_CancelCharge");
        fsm.SwitchTo(State.Ready);
      }
        
      // The charge time comes from SwapperWaitingTime, the same option the Swapper uses.
      if(fsm.StateElapsedTime < StageOptions.SwapperWaitingTime)
        return;
        
      activatedMsg.Dispatch();
      PlayFX("FX_SpecialTile_Action");
      fsm.SwitchTo(State.NotReady);
    }
    
    [FSM]
    void Activating(Melvezo.EndState e)
    {
      Melvezo.PlaygroundEx.Stop(ref activatingFx);
    }
    
    [FSM]
    void NotReady(Melvezo.BeginState e)
    {
      sprite.SetSprite(OFF_SPRITE);
      lightSprite.SetActive(false);
        
      // Reset so that the first Update starts tracking from the runner's current position.
      runnerOutTime = 0;
    }
    
    [FSM]
    void NotReady(Melvezo.Updating e)
    {
      // Records the moment the runner steps off. It clears the mark again if the runner steps back
      // on, so the runner must stay off.
      if(runnerOutTime == 0)
      {
        if(!Coordinates.IsOnSwitch(runner.Pos, Pos))
          runnerOutTime = Time.time;
      }
      else
      {
        if(Coordinates.IsOnSwitch(runner.Pos, Pos))
          runnerOutTime = 0;
      }

      // Both waits must pass before the switch can re-arm.
      if(fsm.StateElapsedTime < StageOptions.UDDoorOpenTime)
        return;
      
      if(runnerOutTime < StageOptions.SwitchReactivateTime)
        return;
        
      // The light fade starts together with the switch back to Ready.
      lightActivatingChore = lightActivatingChore ?? Melvezo.Chore.Create(LightActivatingChore);
      lightActivatingChore.Execute();
      
      fsm.SwitchTo(State.Ready);
    }
    
    IEnumerator LightActivatingChore()
    {
      // Fades the light from black to white over SwitchLightAnimTime, once per frame. For example,
      // at IntervalRate 0.5 the colour is (0.5, 0.5, 0.5). It ends exactly on white.
      var tracker = Melvezo.TimeTracker.Create(StageOptions.SwitchLightAnimTime, Melvezo.ClockType.UnityFrameTime);
      while(!tracker.IsIntervalOver)
      {
        var r = tracker.IntervalRate;
        lightSprite.color = new Color(r, r, r);
        yield return null;
      }
      lightSprite.color = Color.white;
    }
    
    ParticlePlayground.PlaygroundParticlesC PlayFX(string fxName)
    {
      var fx = PlaygroundEx.Play(fxName, Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_TOP_OFFSET));
      fx.transform.SetPrefixedChildrenActive("TileIcon_", false);
      fx.transform.SetChildActiveByName("TileIcon_DoorOpen", true);
      return fx;
    }
  }
}
