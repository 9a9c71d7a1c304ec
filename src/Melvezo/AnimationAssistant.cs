/*
 * Receives Unity animation events on this GameObject by method name, such as Event_General,
 * Event_Sound and Event_FX, and either handles them locally or forwards them as messages to
 * MessageReceiver. Sound and FX events carry a token string in stringParameter. That string is
 * parsed once into a SoundEvent or FXEvent and cached in static dictionaries shared by every
 * instance. Local handling plays MasterAudio sounds or playlists and Playground particles at this
 * transform, gated by the keys of Conditions or by an optional SoundQuery or FXQuery. Forwarding
 * reuses static message objects, which are filled only for the length of one Dispatch call.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Melvezo
{
  [AddComponentMenu("Melvezo/AnimationAssistant")]
  public class AnimationAssistant : MonoBehaviour
  {
    [HideInInspector]
    public object MessageReceiver;

    /// <summary>
    /// Shared by every instance and never cleared, keyed by the raw stringParameter, so each
    /// distinct string is parsed once for the life of the program, including strings that failed to
    /// parse.
    /// </summary>
    private static Dictionary<string, SoundEvent> soundEvents = new Dictionary<string, SoundEvent>();
    /// <summary>
    /// When true, Dispatch sends nothing while MessageReceiver is null; when false it dispatches
    /// even with a null receiver.
    /// </summary>
    public bool FilteredOnlyDispatching = true;
    public bool QuerySoundEvent = false;
    public bool LogSoundEvent = false;
    /// <summary>
    /// Only the keys matter for filter checks: a token passes when it is a key here, whatever its
    /// value. The whole dictionary is also handed to SoundQuery and FXQuery as their Conditions.
    /// </summary>
    public Dictionary<string, string> Conditions = new Dictionary<string, string>();

    /// <summary>
    /// When true, sound, sound-stop and all BGM events are handled locally and never dispatched;
    /// when false they are only dispatched and nothing is played here.
    /// </summary>
    public bool ProcessSoundEvent = true;

    private static Dictionary<string, FXEvent> fxEvents = new Dictionary<string, FXEvent>();
    public bool QueryFXEvent = false;
    public bool LogFXEvent = false;

    public bool ProcessFXEvent = true;
    /// <summary>
    /// Read only when ProcessFXEvent is true: true means handle without dispatching, false means
    /// handle and then also dispatch FXHappened carrying the particle system just spawned.
    /// </summary>
    public bool DoNotDispatchProcessedFXEvent = true;

    /// <summary>
    /// These message and query objects are reused by every instance to avoid allocation. Dispatch
    /// fills Event and GameObj, sends, then clears them, so a receiver must not keep the message
    /// after the call returns.
    /// </summary>
    private static EventHappened eventHappenedMsg = new EventHappened();
    private static SoundHappened soundHappenedMsg = new SoundHappened();
    private static SoundStopHappened soundStopHappenedMsg = new SoundStopHappened();
    private static BGMHappened bgmHappenedMsg = new BGMHappened();
    private static BGMStopHappened bgmStopHappenedMsg = new BGMStopHappened();
    private static BGMNextHappened bgmNextHappenedMsg = new BGMNextHappened();
    private static SoundQuery soundQuery = new SoundQuery();
    private static FXHappened fxHappenedMsg = new FXHappened();
    private static FXQuery fxQuery = new FXQuery();

    public class EventBase : MessageBase
    {
      public AnimationEvent Event;
      public GameObject GameObj;
    }

    public class EventHappened : EventBase
    {
    }

    public class SoundHappened : EventBase
    {
      public SoundEvent SoundEvent;
    }

    public class SoundStopHappened : EventBase
    {
    }

    public class SoundQuery : QueryBase
    {
      public string Input;
      public Dictionary<string, string> Conditions;
      public string Output;
    }

    public class BGMHappened : EventBase
    {
    }

    public class BGMStopHappened : EventBase
    {
    }

    public class BGMNextHappened : EventBase
    {
    }

    public class FXHappened : EventBase
    {
      public FXEvent FxEvent;
      public ParticlePlayground.PlaygroundParticlesC Fx;
    }

    public class FXQuery : QueryBase
    {
      public string Input;
      public Dictionary<string, string> Conditions;
      public string Output;
    }

    public class SoundEvent
    {
      public string RawData;
      public string SoundName;
      public List<string> Filters = new List<string>();
    }

    public class FXEvent
    {
      public string RawData;
      public string FxName;
      public string Child;
      public List<string> Filters = new List<string>();
    }

    /// <summary>
    /// Returns false without adding a component when the object has no AnimationAssistant; the
    /// Animator overload does the same lookup on the Animator's GameObject.
    /// </summary>
    public static bool SetReceiver(GameObject obj, System.Object receiver)
    {
      var aa = obj.GetComponent<AnimationAssistant>();
      if (aa == null)
      {
        return false;
      }

      aa.MessageReceiver = receiver;
      return true;
    }

    public static bool SetReceiver(Animator animator, System.Object receiver)
    {
      var aa = animator.GetComponent<AnimationAssistant>();
      if (aa == null)
      {
        return false;
      }

      aa.MessageReceiver = receiver;
      return true;
    }

    private Transform tr;

    /// <summary>
    /// tr is cached here and read by HandleSound and PlayFX as the spawn and play position.
    /// </summary>
    void Start()
    {
      this.tr = this.transform;
    }

    /// <summary>
    /// Drops the receiver reference so no further messages go to it; OnDespawn does the same.
    /// </summary>
    void OnDestroy()
    {
      MessageReceiver = null;
    }

    void OnDespawn()
    {
      MessageReceiver = null;
    }

    /// <summary>
    /// General events are neither parsed nor handled locally, only dispatched as EventHappened.
    /// </summary>
    void Event_General(AnimationEvent e)
    {
      Dispatch(AnimationAssistant.eventHappenedMsg, e);
    }

    void Event_Sound(AnimationEvent e)
    {
      if (this.LogSoundEvent)
      {
        this.LogEvent(e);
      }
      var evt = this.ParseSoundEvent(e);
      if (evt == null)
      {
        return;
      }
      // A handled sound is not dispatched; the receiver gets SoundHappened only when
      // ProcessSoundEvent is false.
      if (this.ProcessSoundEvent)
      {
        this.HandleSound(e, evt);
        return;
      }
      AnimationAssistant.soundHappenedMsg.SoundEvent = evt;
      Dispatch(AnimationAssistant.soundHappenedMsg, e);
    }

    void Event_SoundStop(AnimationEvent e)
    {
      if (this.LogSoundEvent)
      {
        this.LogEvent(e);
      }
      if (this.ProcessSoundEvent)
      {
        this.HandleSoundStop(e);
        return;
      }
      Dispatch(AnimationAssistant.soundStopHappenedMsg, e);
    }

    /// <summary>
    /// BGM events are logged under LogSoundEvent too, and their stringParameter is passed straight
    /// to MasterAudio as the playlist name.
    /// </summary>
    void Event_BGM(AnimationEvent e)
    {
      if (this.LogSoundEvent)
      {
        this.LogEvent(e);
      }
      if (this.ProcessSoundEvent)
      {
        this.HandleBGM(e);
        return;
      }
      Dispatch(AnimationAssistant.bgmHappenedMsg, e);
    }

    void Event_BGMStop(AnimationEvent e)
    {
      if (this.LogSoundEvent)
      {
        this.LogEvent(e);
      }
      if (this.ProcessSoundEvent)
      {
        this.HandleBGMStop(e);
        return;
      }
      Dispatch(AnimationAssistant.bgmStopHappenedMsg, e);
    }

    void Event_BGMNext(AnimationEvent e)
    {
      if (this.LogSoundEvent)
      {
        this.LogEvent(e);
      }
      if (this.ProcessSoundEvent)
      {
        this.HandleBGMNext(e);
        return;
      }
      Dispatch(AnimationAssistant.bgmNextHappenedMsg, e);
    }

    void Event_FX(AnimationEvent e)
    {
      if (this.LogFXEvent)
      {
        this.LogEvent(e);
      }
      var evt = this.ParseFXEvent(e);
      if (evt == null)
      {
        return;
      }
      // With both flags true the event ends here. When processing is on but dispatch is allowed,
      // fxHappenedMsg.Fx holds the system PlayFX just spawned. When processing is off, PlayFX is
      // not called and this call does not set Fx.
      if (this.ProcessFXEvent)
      {
        this.HandleFX(e, evt);
        if (this.DoNotDispatchProcessedFXEvent)
        {
          return;
        }
      }
      AnimationAssistant.fxHappenedMsg.FxEvent = evt;
      Dispatch(AnimationAssistant.fxHappenedMsg, e);
      // Fx is cleared after sending so the spawned system is not carried into a later dispatch.
      AnimationAssistant.fxHappenedMsg.Fx = null;
    }

    private void Dispatch(EventBase baseEvent, AnimationEvent e)
    {
      if (this.FilteredOnlyDispatching == true &&
        this.MessageReceiver == null)
      {
        return;
      }
      baseEvent.Event = e;
      baseEvent.GameObj = this.gameObject;
      baseEvent.Dispatch(MessageReceiver);
      baseEvent.Event = null;
      baseEvent.GameObj = null;
    }

    /// <summary>
    /// Legacy Animation events expose animationState, while Mecanim events expose animatorStateInfo
    /// and animatorClipInfo, so each branch reads only the fields valid for its source.
    /// </summary>
    private void LogEvent(AnimationEvent e)
    {
      if (e.isFiredByLegacy == true)
      {
        Debug.Log("AnimationAssistant(" + this.name + "): " +
          e.animationState.name + e.stringParameter + " / " +
          e.floatParameter + " / " +
          e.intParameter + " / " +
          e.animationState.clip.name + " / " +
          e.time);
      }
      else
      {
        Debug.Log("AnimationAssistant(" + this.name + "): " +
          e.animatorStateInfo.fullPathHash + e.stringParameter + " / " +
          e.floatParameter + " / " +
          e.intParameter + " / " +
          e.animatorClipInfo.clip.name + " / " +
          e.time);
      }
    }

    /// <summary>
    /// The first token is SoundName and every later token becomes a filter; empty tokens are
    /// dropped. For tokens A, B, C the result is SoundName A with Filters [B, C]. A string with no
    /// tokens logs an error and gets SoundName "ParseError: " plus the data, and it is cached like
    /// any other, so that error is logged once per distinct string.
    /// </summary>
    private SoundEvent ParseSoundEvent(AnimationEvent e)
    {
      var data = e.stringParameter;
      var evt = soundEvents.GetOrDefault(data);
      if (evt != null)
      {
        return evt;
      }
      evt = new SoundEvent();
      evt.RawData = data;
      var split = data.Split(Separator.DOT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
      if (split.Length < 1)
      {
        Debug.LogError("AnimationAssistant.ParseSoundEvent(): Parse Error: " + this.name + " / " + data);
        evt.SoundName = "ParseError: " + data;
      }
      else
      {
        evt.SoundName = split[0];
        for (int i = 1; i < split.Length; ++i)
        {
          var token = split[i];
          evt.Filters.Add(token);
        }
      }
      soundEvents.Add(evt.RawData, evt);
      return evt;
    }

    /// <summary>
    /// With QuerySoundEvent on, Filters are ignored: a successful query plays its Output, or
    /// nothing if Output is empty, and a failed query plays the unmapped SoundName. Otherwise the
    /// sound plays only if every filter token is a key of Conditions. For example, Filters [B] with
    /// Conditions {B: x} plays, and an event with no filters always plays.
    /// </summary>
    private void HandleSound(AnimationEvent e, SoundEvent soundEvent)
    {
      if (this.QuerySoundEvent)
      {
        // Success is reset before each query because the query object is shared across all
        // instances and calls.
        AnimationAssistant.soundQuery.Success = false;
        AnimationAssistant.soundQuery.Input = soundEvent.SoundName;
        AnimationAssistant.soundQuery.Conditions = this.Conditions;
        if (AnimationAssistant.soundQuery.Query() == true)
        {
          if (String.IsNullOrEmpty(AnimationAssistant.soundQuery.Output) == false)
          {
            DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3(AnimationAssistant.soundQuery.Output, this.tr.position);
          }
        }
        else
        {
          DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3(AnimationAssistant.soundQuery.Input, this.tr.position);
        }
        return;
      }
      if (!this.ContainAllFilters(this.Conditions, soundEvent.Filters))
      {
        return;
      }

      DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3(soundEvent.SoundName, this.tr.position);
    }

    /// <summary>
    /// The sound is identified only by the name in stringParameter; nothing ties the stop to this
    /// object or its position.
    /// </summary>
    private void HandleSoundStop(AnimationEvent e)
    {
      DarkTonic.MasterAudio.MasterAudio.StopAllOfSound(e.stringParameter);
    }

    private void HandleBGM(AnimationEvent e)
    {
      DarkTonic.MasterAudio.MasterAudio.StartPlaylist(e.stringParameter);
    }

    private void HandleBGMStop(AnimationEvent e)
    {
      DarkTonic.MasterAudio.MasterAudio.StopPlaylist();
    }

    private void HandleBGMNext(AnimationEvent e)
    {
      DarkTonic.MasterAudio.MasterAudio.TriggerNextPlaylistClip();
    }

    private void HandleFX(AnimationEvent e, FXEvent fxEvent)
    {
      if (this.QueryFXEvent)
      {
        AnimationAssistant.fxQuery.Success = false;
        AnimationAssistant.fxQuery.Input = fxEvent.FxName;
        AnimationAssistant.fxQuery.Conditions = this.Conditions;
        if (AnimationAssistant.fxQuery.Query() == true)
        {
          if (String.IsNullOrEmpty(AnimationAssistant.fxQuery.Output) == false)
          {
            this.PlayFX(AnimationAssistant.fxQuery.Output, fxEvent);
          }
        }
        else
        {
          this.PlayFX(AnimationAssistant.fxQuery.Input, fxEvent);
        }
        return;
      }

      if (!this.ContainAllFilters(this.Conditions, fxEvent.Filters))
      {
        return;
      }

      this.PlayFX(fxEvent.FxName, fxEvent);
    }

    /// <summary>
    /// With no Child the effect spawns at this object's position. Otherwise it spawns at the
    /// transform TransformEx.Find returns for the Child name, falling back to this object's
    /// transform with a warning when that is null. The spawned system is stored on the shared
    /// FXHappened message for Event_FX to send.
    /// </summary>
    private void PlayFX(string fxName, FXEvent fxEvent)
    {
      ParticlePlayground.PlaygroundParticlesC fx;
      if (fxEvent.Child == null)
      {
        fx = PlaygroundEx.Play(fxName, tr.position);
      }
      else
      {
        var child = TransformEx.Find(fxEvent.Child);
        if (child == null)
        {
          Debug.LogWarning("AnimationAssistant.PlayFX(): No such child: " + fxEvent.Child);
          child = tr;
        }
        fx = PlaygroundEx.Play(fxName, child.position);
      }
      AnimationAssistant.fxHappenedMsg.Fx = fx;
    }

    /// <summary>
    /// Caching and error handling match ParseSoundEvent, but token 1 is the Child name and filters
    /// start at token 2. Tokens A, B, C, D give FxName A, Child B and Filters [C, D]; a single
    /// token leaves Child null.
    /// </summary>
    private FXEvent ParseFXEvent(AnimationEvent e)
    {
      var data = e.stringParameter;
      var evt = fxEvents.GetOrDefault(data);
      if (evt != null)
      {
        return evt;
      }
      evt = new FXEvent();
      evt.RawData = data;
      var split = data.Split(Separator.DOT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
      if (split.Length < 1)
      {
        Debug.LogError("AnimationAssistant.ParseFXEvent(): Parse Error: " + this.name + " / " + data);
        evt.FxName = "ParseError: " + data;
      }
      else
      {
        evt.FxName = split[0];
        if (split.Length >= 2)
        {
          evt.Child = split[1];
        }
        for (int i = 2; i < split.Length; ++i)
        {
          var token = split[i];
          evt.Filters.Add(token);
        }
      }
      fxEvents.Add(evt.RawData, evt);
      return evt;
    }

    /// <summary>
    /// Checks keys only and stops at the first token missing from conditions; an empty list returns
    /// true.
    /// </summary>
    private bool ContainAllFilters(Dictionary<string, string> conditions, List<string> list)
    {
      for (int i = 0; i < list.Count; ++i)
      {
        var entry = list[i];
        if (!conditions.ContainsKey(entry))
        {
          return false;
        }
      }
      return true;
    }
  }
}
