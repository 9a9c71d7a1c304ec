/*
 * Runs a floor switch that the runner charges by standing on it idle. A small state machine moves
 * from Ready to Activating to NotReady. Once the runner has stayed idle on it for
 * SwapperWaitingTime, it dispatches Swapper.Activated and goes dark. It returns to Ready only
 * after the runner steps off. Each Update drives the state machine. The runner, light colours and
 * tile occupancy all come from injected shared objects.
 */
using UnityEngine;
using Vectrosity;
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
  /// <summary>
  /// The fields below stay unset until Setup, and Update does nothing useful before then.
  /// </summary>
  public class Swapper : Melvezo.EntityBase, IActiveMapEntity, Melvezo.IEntityUpdate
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
    
    [Melvezo.PrefabPool(Prefab="Swapper", Parent="2DRoot/StageOrigin")]
    Transform tr = null;
    [Melvezo.PrefabPool(Prefab="Swapper")]
    tk2dSprite sprite = null;
    [Melvezo.PrefabPool(Prefab="Swapper", ChildPath="Light")]
    tk2dSprite lightSprite = null;
    
    [Melvezo.Part]
    BlockTopLight blockTopLight = null;
    
    /// <summary>
    /// Each [FSM] method below is picked up by its state name and event type: Initializing,
    /// BeginState, Updating or EndState.
    /// </summary>
    Melvezo.FSM<State> fsm = new Melvezo.FSM<State>();
    /// <summary>
    /// Holds the charge effect while Activating so that EndState and OnCleanup can stop it.
    /// </summary>
    ParticlePlayground.PlaygroundParticlesC activatingFx = null;
    
    const string ON_SPRITE = "T01_L2_Special_Swapper_ON";
    const string OFF_SPRITE = "T01_L2_Special_Swapper_OFF";
    
    public Swapper()
    {
    }
    
    /// <summary>
    /// Registers this swapper in the OccupancyMap at pos and places its sprite just in front of the
    /// tiles (z -1.1). It then starts the FSM in Ready, all between BeginSetup and EndSetup.
    /// </summary>
    public void Setup(Melvezo.PointI pos)
    {
      BeginSetup();
      
      Pos = pos;
      occupancyMap.Occupy(this, Pos);
    
      blockTopLight.Setup(pos, lightSprite);
      
      Melvezo.Tk2DAssistant.SetReceiver(tr, this);
      tr.localPosition = Coordinates.TileToWorld(Pos, -1.1f);
      tr.gameObject.SetActive(true);
      sprite.SetSprite(ON_SPRITE);
      sprite.FlipX = sprite.FlipY = false;
      sprite.color = lightEnv.DarkColor;
      sprite.SetOrderFromZ(-10f);
      
      fsm.Setup(this, State.Ready);
      
      EndSetup();
    }
    
    protected override void OnCleanup()
    {
      // Stops any charge effect still playing; for example, the stage may be torn down while the
      // switch is charging.
      Melvezo.PlaygroundEx.Stop(ref activatingFx);
      occupancyMap.Unoccupy(this);
      
      fsm.Cleanup();
    }
    
    public override void Update()
    {
      fsm.Update();
    }
    
    [FSM]
    void Ready(Melvezo.Initializing e)
    {
      // The top light shows whether the tile above the switch is passable. It is set once when the
      // FSM starts.
      var passable = occupancyMap.IsPassable(Pos.NextTop);
      blockTopLight.SetLight(passable);
    }
    
    [FSM]
    void Ready(Melvezo.BeginState e)
    {
      sprite.SetSprite(ON_SPRITE);
      tr.FindChild("Light").SetActive(true);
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
      // Moving off the switch, or no longer being idle, cancels the charge. The sound is stopped,
      // a cancel effect plays and the switch goes back to Ready.
      if(!Coordinates.IsOnSwitch(runner.Pos, Pos) || !runner.IsIdle())
      {
        DarkTonic.MasterAudio.MasterAudio.StopAllOfSound("SwitchReady");
        PlayFX("FX_SpecialTile_CancelCharge");
        fsm.SwitchTo(State.Ready);
      }
        
      // The charge completes only after SwapperWaitingTime seconds in Activating. The message is
      // then dispatched once before switching to NotReady.
      if(fsm.StateElapsedTime < StageOptions.SwapperWaitingTime)
        return;
        
      new Swapper.Activated().Dispatch();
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
      PlayFX("FX_SpecialTile_Action");
      sprite.SetSprite(OFF_SPRITE);
      tr.FindChild("Light").SetActive(false);

      DarkTonic.MasterAudio.MasterAudio.PlaySound("ExecuteChanger");
    }
    
    [FSM]
    void NotReady(Melvezo.Updating e)
    {
      // The switch re-arms only after the runner leaves it, so staying on the switch cannot
      // trigger it twice.
      if(!Coordinates.IsOnSwitch(runner.Pos, Pos))
        fsm.SwitchTo(State.Ready);
    }
    
    /// <summary>
    /// Plays a named effect at the top of the switch's tile. It hides every child whose name starts
    /// with "TileIcon_", then shows only the swapper icon. Callers keep the returned instance when
    /// they need to stop it later.
    /// </summary>
    ParticlePlayground.PlaygroundParticlesC PlayFX(string fxName)
    {
      var fx = PlaygroundEx.Play(fxName, Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_TOP_OFFSET));
      fx.transform.SetPrefixedChildrenActive("TileIcon_", false);
      fx.transform.SetChildActiveByName("TileIcon_Swapper", true);
      return fx;
    }
  }
}
