/*
 * Animates a background wire that shakes when the runner lands from a fall of at least two tiles
 * or when a guard's Boomed message arrives. Setup reads the Spine animation name from KeyData and
 * derives a shaking "_move" variant and a still "_fix" variant. It starts on the still one.
 * isShaking stops a new shake while one is playing, and it is cleared when a Spine animation
 * completes.
 */
using UnityEngine;
using System;
using Priority_Queue;
using Spine.Unity;
using Spine;
using Melvezo;
using AnimationState = Spine.AnimationState;

namespace LodeRunner
{
  public class Wire: Melvezo.EntityBase, IBackgroundEntity
  {
    const string SHAKE_SURFIX = "_move";
    const string STOP_SURFIX = "_fix";
    
    [Melvezo.Injection]
    LightEnv lightEnv = null;

    [Melvezo.PrefabPool(Prefab="CustomObject/Wire", Parent="2DRoot/BackgroundEntities")]
    Transform tr = null;
    
    [Melvezo.PrefabPool(Prefab="CustomObject/Wire")]
    SkeletonAnimation skelAnim = null;
    
    string shakeAnim = null;
    string stopAnim = null;
    bool isShaking;

    public Wire()
    {
    }
    
    public void Setup(Melvezo.KeyData data)
    {
      BeginSetup();
      
      var anim = data.GetString("SkeletonAnimation.AnimationName");
      shakeAnim = ToShakeAnimation(anim);
      stopAnim = ToStopAnimation(anim);
      isShaking = false;
      // The data is rewritten to the still animation before KeyDataComponent.Apply, so the wire
      // always starts still whichever variant the data named.
      data.Set("SkeletonAnimation.AnimationName", stopAnim);
      
      KeyDataComponent.Apply(tr.gameObject, data);
      
      var mapPos = data.GetVector2("#MapPos");
      tr.localPosition = Coordinates.MapToWorld(mapPos, 1f);
      tr.SetOrderFromZ(-10f);
      
      Melvezo.SpineAssistant.SetReceiver(tr.gameObject, this);
      skelAnim.skeleton.SetColor(lightEnv.DarkColor);

      tr.SetActive(true);
      
      EndSetup();
    }
    
    protected override void OnCleanup()
    {
    }
  
    [Melvezo.Handler]
    void Handler(Melvezo.SpineAssistant.AnimationCompleted msg)
    {
      isShaking = false;
    }

    [Melvezo.Handler]
    void Handler(Runner.Landed msg)
    {
      // The difference is positive for downward falls here. For example, falling from y 3 to y 5
      // gives 2 and shakes, while a one-tile drop is ignored.
      var fallHeight = msg.LandingPos.y - msg.FallingPos.y;
      if(fallHeight < 2)
        return;

      Shake();
    }

    [Melvezo.Handler]
    void Handler(Guard.Boomed msg)
    {
      Shake();
    }
    
    /// <summary>
    /// Returns a "_move" name unchanged and otherwise replaces "_fix" with "_move"; for example,
    /// "a_fix" becomes "a_move". A name with neither suffix comes back unchanged.
    /// </summary>
    string ToShakeAnimation(string anim)
    {
      if(anim.EndsWith(SHAKE_SURFIX))
        return anim;
      return anim.Replace(STOP_SURFIX, SHAKE_SURFIX);
    }

    /// <summary>
    /// This is the mirror of ToShakeAnimation; for example, "a_move" becomes "a_fix".
    /// </summary>
    string ToStopAnimation(string anim)
    {
      if(anim.EndsWith(STOP_SURFIX))
        return anim;
      return anim.Replace(SHAKE_SURFIX, STOP_SURFIX);
    }
    
    void Shake()
    {
      if(isShaking)
        return;
      // Plays the shake once, without looping, on track 0. The completion handler then clears
      // isShaking so that the next landing or boom can shake the wire again.
      skelAnim.state.SetAnimation(0, shakeAnim, false);
      isShaking = true;
    }
  }
}
