/*
 * Routes the Complete and Event callbacks of the SkeletonAnimation on this GameObject either to
 * direct MasterAudio or particle playback, or to messages sent through GameSystem.Dispatch to an
 * optional MessageReceiver. Start subscribes OnCompleted and OnEvent, and OnEvent picks a handler
 * by the Spine event name. Sound and FX names are split on dots once and cached as SoundEvent or
 * FXEvent records. Without a query, their filter segments must all be keys in Conditions before
 * anything plays. The message and query objects are static and shared by every instance, so each
 * event overwrites their fields. Inspector flags choose local handling, query-based renaming and
 * logging.
 */
using Spine;
using Spine.Unity;
using DarkTonic.MasterAudio;
using ParticlePlayground;
using System;
using System.Collections.Generic;
using UnityEngine;

/**
 * Spine 이벤트를 받아들이는 데 씁니다. 다음을 지원합니다.
 * - BGM 켜기 / 끄기 -
 * - 사운드 켜기 / 끄기
 * - FX 출력
 * 
 * 유니티의 Animator 와 달리, Spine Animation 이벤트에는 데이터가 실릴 수 있습니다.
 * BGM 이름이라든지, 배경음 이름을 이 스크립트에 전달하면, Dark Tonic Master Audio에 명시된 음악 이름에 알맞는 BGM 과 사운드가 켜집니다.
 * 이벤트 이름은 다음과 같습니다.
 * - BGM
 * - BGMStop
 * - BGMNext
 * - Sound : <spine 이벤트의 String value로 [Sound] 액션 구현]>
 * - SoundStop
 * - FX.<본 이름>[.<필터>...]
 */

namespace Melvezo
{
    /// <summary>
    /// Events arrive only when a SkeletonAnimation sits on the same GameObject; without one, Start
    /// subscribes to nothing and the component never reacts.
    /// </summary>
    [AddComponentMenu("Melvezo/Spine/SpineAssistant")]
    public class SpineAssistant : MonoBehaviour
	{
        /**
         * True면 사운드 이벤트를 이 컴포넌트가 직접 수행한다.
         * False면 MessageReceiver로 디스패치한다.
         */
        public bool ProcessSoundEvent;

        /** 사운드 이벤트의 이름을 검색해서 이름을 바꿔 준다.  */
        public bool QuerySoundEvent;

        /** 사운드 이벤트를 콘솔창에 로그 찍기  */
        public bool LogSoundEvent;

        /** True면 FX 이벤트를 이 컴포넌트가 직접 수행한다. */
        public bool ProcessFXEvent;

        /** 이펙트 이벤트의 이름을 검색해서 이름을 바꿔 준다.  */
        public bool QueryFXEvent;

        /** FX 이벤트가 콘솔창에 로그 찍기  */
        public bool LogFXEvent;


        /// <summary>
        /// Matched as a prefix, so names such as Sound.Night.Rain take the sound path and their
        /// extra segments become filters.
        /// </summary>
        private const string EVENT_SOUND = "Sound";
        private const string EVENT_SOUNDSTOP = "SoundStop";
        private const string EVENT_BGM = "BGM";
        private const string EVENT_BGMSTOP = "BGMStop";
        private const string EVENT_BGMNEXT = "BGMNext";
        /// <summary>
        /// The trailing dot is part of the prefix: FX.Hand matches but a bare FX falls through to
        /// the general event.
        /// </summary>
        private const string EVENT_FX = "FX.";


        /**
         * True면 MessageReceiver가 지정되어 있을 때만 메시지를 디스패치한다.
         */
        public bool FilteredOnlyDispatching = true;

        /**
         * True면 이 컴포넌트가 직접 처리한 FX 이벤트는 디스패치하지 않는다.
         */
        public bool DoNotDispatchProcessedFXEvent = true;


        /** 이벤트 필터와 비교할 조건. 필터가 모두 여기 들어 있는 이벤트만 수행.  */
        public Dictionary<string, string> Conditions = new Dictionary<string, string>();

        /// <summary>
        /// Cached in Start and used both as the 3D sound position and to turn bone coordinates into
        /// world space in PlayFX.
        /// </summary>
        private Transform tr;

        /** Update()를 사용하지 않고, 이벤트 기능 사용  */
        private SkeletonAnimation skelAnim;

        /** 이벤트 이름을 나눌 때 쓰는 구분자. */
        private static readonly char[] DOT_SEPARATORS = new char[] { '.' };

        /// <summary>
        /// Shared by all instances and keyed by the full event name; the first parse of a name is
        /// reused for the rest of the session and nothing is ever removed.
        /// </summary>
        private static Dictionary<string, SoundEvent> soundEvents = new Dictionary<string, SoundEvent>();

        /// <summary>
        /// Only successful parses are stored, so an FX name without a bone segment is parsed and
        /// logged as an error again on every occurrence.
        /// </summary>
        private static Dictionary<string, FXEvent> fxEvents = new Dictionary<string, FXEvent>();

        // 메시지 클래스들
        #region

        public class AnimationCompleted : MessageBase
        {
            public TrackEntry Entry;
            public string AnimName;
        }

        /// <summary>
        /// Sent for any event name that matches none of the sound, BGM or FX tests in OnEvent.
        /// </summary>
        public class EventHappened : MessageBase
        {
            public Spine.TrackEntry Entry;
            public Spine.Event Event;
            public string EventName;
        }

        public class SoundHappened : MessageBase
        {
            public Spine.TrackEntry Entry;
            public Spine.Event Event;
            public SoundEvent SoundEvent;
        }

        public class SoundStopHappened : MessageBase
        {
            public Spine.TrackEntry Entry;
            public Spine.Event Event;
        }

        public class BGMHappened : MessageBase
        {
            public Spine.TrackEntry Entry;
            public Spine.Event Event;
        }

        public class BGMStopHappened : MessageBase
        {
            public Spine.TrackEntry Entry;
            public Spine.Event Event;
        }

        public class BGMNextHappened : MessageBase
        {
            public Spine.TrackEntry Entry;
            public Spine.Event Event;
        }

        public class SoundQuery : QueryBase
        {
            public string Input;
            public Dictionary<string, string> Conditions;

            public string Output;
        }

        public class SoundEvent
        {
            public string FullName;
            public List<string> Filters = new List<string>();
        }

        public class FXHappened : MessageBase
        {
            public Spine.TrackEntry Entry;
            public Spine.Event Event;
            public FXEvent FxEvent;
            /// <summary>
            /// IsProcessed is reset in DispatchFXEvent and set by HandleFX; Fx is filled by PlayFX
            /// and cleared after a dispatch.
            /// </summary>
            public bool IsProcessed;        // OUT
            public PlaygroundParticlesC Fx; // OUT
        }

        public class FXQuery : QueryBase
        {
            public string Input;
            public Dictionary<string, string> Conditions;

            public string Output;
        }

        public class FXEvent
        {
            public string FullName;
            public string Bone;
            public List<string> Filters = new List<string>();
        }

        #endregion

        /// <summary>
        /// These single static instances are reused for every dispatch from every SpineAssistant,
        /// so a receiver must read the fields during the dispatch call rather than keep the object,
        /// whose fields the next event overwrites.
        /// </summary>
        private static AnimationCompleted completedMsg = new AnimationCompleted();

        private static EventHappened eventHappenedMsg = new EventHappened();

        // 사운드에 대한 메시지/쿼리 객체
        #region

        private static SoundHappened soundHappenedMsg = new SoundHappened();

        private static SoundStopHappened soundStopHappenedMsg = new SoundStopHappened();

        private static BGMHappened bgmHappenedMsg = new BGMHappened();

        private static BGMStopHappened bgmStopHappenedMsg = new BGMStopHappened();

        private static BGMNextHappened bgmNextHappenedMsg = new BGMNextHappened();

        private static SoundQuery soundQuery = new SoundQuery();

        private static FXHappened fxHappenedMsg = new FXHappened();

        private static FXQuery fxQuery = new FXQuery();

        #endregion

        /** GameObject 자신이 아니라 다른 오브젝트에 스파인 이벤트를 넘길 때 사용.  */
        [HideInInspector]
        public object MessageReceiver;

		/// <summary>
		/// Returns false, and changes nothing, when obj has no SpineAssistant; otherwise the
		/// receiver replaces any earlier one.
		/// </summary>
		public static bool SetReceiver( GameObject obj, object receiver )
		{
			SpineAssistant assistant = obj.GetComponent< SpineAssistant >();
			if( assistant == null )
			{
				return false;
			}
			assistant.MessageReceiver = receiver;
			return true;
		}

        private void Start()
        {
            tr = transform;

            // Subscribing here and unsubscribing in OnDestroy keeps the AnimationState from
            // calling into this component after it is destroyed.
            skelAnim = GetComponent<SkeletonAnimation>();
            if (skelAnim != null)
            {
                skelAnim.state.Complete += OnCompleted;
                skelAnim.state.Event += OnEvent;
            }
        }

        private void OnDestroy()
		{
			if( skelAnim != null )
			{
				skelAnim.state.Complete -= OnCompleted;
				skelAnim.state.Event -= OnEvent;
			}

			MessageReceiver = null;
        }

		// 이 객체가 풀에 집어 넣어질 때
		private void OnDespawn()
		{
			// With FilteredOnlyDispatching on, a despawned instance dispatches nothing until
			// SetReceiver assigns a receiver again.
			MessageReceiver = null;
		}

		// 스파인 COMPLETE 이벤트가 발생했을 때의 콜백
		private void OnCompleted( TrackEntry entry )
		{
            // The same rule guards every dispatch path: when filtering is on and no receiver is
            // set, the message is dropped; when filtering is off, Dispatch is called with a null
            // receiver.
            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }

            completedMsg.Entry = entry;
            completedMsg.AnimName = entry.Animation.Name;
			GameSystem.Dispatch( completedMsg, MessageReceiver );
		}

		// 스파인 EVENT 이벤트가 발생햇을 때의 콜백.  data 이름에 따라 적절한 콜백 호출.
		private void OnEvent( TrackEntry entry, Spine.Event e )
		{
            // The tests run in this order and the first match returns, so each event reaches
            // exactly one dispatch method.
            string evt = e.Data.Name;

            if (evt.StartsWith(EVENT_SOUND))
            {
                DispatchSoundEvent(entry, e);
                return;
            }

            if (evt == EVENT_SOUNDSTOP)
            {
                DispatchSoundStopEvent(entry, e);
                return;
            }

            if (evt == EVENT_BGM)
            {
                DispatchBGMEvent(entry, e);
                return;
            }

            if (evt == EVENT_BGMSTOP)
            {
                DispatchBGMStopEvent(entry, e);
                return;
            }

            if (evt == EVENT_BGMNEXT)
            {
                DispatchBGMNextEvent(entry, e);
                return;
            }

            if (evt.StartsWith(EVENT_FX))
            {
                DispatchFXEvent(entry, e);
                return;
            }
            
            // 알려지지 않은 이벤트가 온 경우 디스패치하기
            DispatchGeneralEvent(entry, e);
        }

        // Spine Sound 이벤트를 수행. 직접 수행하지 않으면 soundHappenedMsg 메시지에 정보를 담아서 전달.
        private void DispatchSoundEvent( TrackEntry entry, Spine.Event e )
        {
            if (LogSoundEvent)
            {
                LogEvent(entry, e);
            }
            
            // 이벤트 이름 해석
            SoundEvent soundEvent = ParseSoundEvent(e);
            // On a null result the event is dropped, with no local handling and no dispatch.
            if (soundEvent == null)
            {
                return;
            }


            // Local handling ends the sound path: when ProcessSoundEvent is true, no SoundHappened
            // message is sent, unlike the FX path.
            if (ProcessSoundEvent)
            {
                HandleSound(e, soundEvent);
                return;
            }

            // 직접 수행하지 않으면 다른 곳으로 디스패치
            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }
            soundHappenedMsg.Entry = entry;
            soundHappenedMsg.Event = e;
            soundHappenedMsg.SoundEvent = soundEvent;
            GameSystem.Dispatch(soundHappenedMsg, MessageReceiver);
        }

        /// <summary>
        /// Follows the same log, handle-locally-or-dispatch pattern as the sound path, but nothing
        /// is parsed; HandleSoundStop uses the event's String payload as the sound name.
        /// </summary>
        private void DispatchSoundStopEvent(TrackEntry entry, Spine.Event e)
        {
            if (LogSoundEvent)
            {
                LogEvent(entry, e);
            }
            if (ProcessSoundEvent)
            {
                HandleSoundStop(e);
                return;
            }

            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }

            soundStopHappenedMsg.Entry = entry;
            soundStopHappenedMsg.Event = e;
            GameSystem.Dispatch(soundStopHappenedMsg, MessageReceiver);            
        }

        /// <summary>
        /// The event's String payload names the playlist that HandleBGM starts.
        /// </summary>
        private void DispatchBGMEvent(TrackEntry entry, Spine.Event e)
        {
            if (LogSoundEvent)
            {
                LogEvent(entry, e);
            }
            if (ProcessSoundEvent)
            {
                HandleBGM(e);
                return;
            }

            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }

            bgmHappenedMsg.Entry = entry;
            bgmHappenedMsg.Event = e;
            GameSystem.Dispatch(bgmHappenedMsg, MessageReceiver);
        }

        private void DispatchBGMStopEvent(TrackEntry entry, Spine.Event e)
        {
            if (LogSoundEvent)
            {
                LogEvent(entry, e);
            }
            if (ProcessSoundEvent)
            {
                HandleBGMStop(e);
                return;
            }

            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }

            bgmStopHappenedMsg.Entry = entry;
            bgmStopHappenedMsg.Event = e;
            GameSystem.Dispatch(bgmStopHappenedMsg, MessageReceiver);
        }

        /// <summary>
        /// HandleBGMNext ignores the event's payloads and only advances the current playlist.
        /// </summary>
        private void DispatchBGMNextEvent(TrackEntry entry, Spine.Event e)
        {
            if (LogSoundEvent)
            {
                LogEvent(entry, e);
            }
            if (ProcessSoundEvent)
            {
                HandleBGMNext(e);
                return;
            }
            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }
            bgmNextHappenedMsg.Entry = entry;
            bgmNextHappenedMsg.Event = e;
            GameSystem.Dispatch(bgmNextHappenedMsg, MessageReceiver);
        }

        /// <summary>
        /// Prints the event name, its String and Float payloads, the animation name and the track's
        /// animation time, prefixed with this GameObject's name.
        /// </summary>
        private void LogEvent(Spine.TrackEntry entry, Spine.Event e)
        {
            Debug.Log("SpineAssistant(" + name + "): "
                + e.Data.Name + " / "
                + e.String + " / "
                + e.Float + " / "
                + entry.Animation.Name + " / "
                + entry.AnimationTime);
        }

        private void DispatchFXEvent( TrackEntry entry, Spine.Event e )
        {
            if (LogFXEvent)
            {
                LogEvent(entry, e);
            }
            
            // The static message still carries the previous event's flag, so it is cleared before
            // HandleFX can set it.
            fxHappenedMsg.IsProcessed = false;

            FXEvent fxEvent = ParseFXEvent(e);
            if (fxEvent == null)
            {
                return;
            }

            // Unlike sound, local FX handling does not return here; the event may still be
            // dispatched, so the receiver can see the spawned effect through Fx.
            if (ProcessFXEvent)
            {
                HandleFX(e, fxEvent);
            }

            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }

            // IsProcessed is true whenever HandleFX ran, even if its filter check failed and
            // nothing played, so with the default DoNotDispatchProcessedFXEvent such events are
            // not dispatched either.
            if (fxHappenedMsg.IsProcessed && DoNotDispatchProcessedFXEvent )
            {
                return;
            }

            fxHappenedMsg.Entry = entry;
            fxHappenedMsg.Event = e;
            fxHappenedMsg.FxEvent = fxEvent;

            GameSystem.Dispatch(fxHappenedMsg, MessageReceiver);

            // 디스패치 후 이펙트 참조를 비운다. 이펙트 해제는 받는 쪽에서 한다.
            fxHappenedMsg.Fx = null;
        }

        private void DispatchGeneralEvent(Spine.TrackEntry entry, Spine.Event e)
        {
            if (FilteredOnlyDispatching && MessageReceiver == null)
            {
                return;
            }

            eventHappenedMsg.Entry = entry;
            eventHappenedMsg.Event = e;
            eventHappenedMsg.EventName = e.Data.Name;
            GameSystem.Dispatch(eventHappenedMsg, MessageReceiver);
        }

        /// <summary>
        /// 이벤트에 실려있는 문자열 해석
        /// </summary>
        /// <param name="e"></param>
        private SoundEvent ParseSoundEvent(Spine.Event e)
        {
            // Example: Sound.Night.Rain splits into Sound, Night, Rain; the first segment is
            // skipped, so Filters becomes Night and Rain. A plain Sound gives no filters, and
            // RemoveEmptyEntries makes Sound..Rain give only Rain.
            string evtName = e.Data.Name;
            SoundEvent soundEvent = soundEvents.GetOrDefault(evtName);
            if (soundEvent == null)
            {
                // 아직 등록되지 않은 사운드 이벤트이면, 가공해서 흡수 합병
                soundEvent = new SoundEvent();
                soundEvent.FullName = evtName;

                string[] filters = evtName.Split(DOT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < filters.Length; ++i)
                {
                    string item = filters[i];
                    soundEvent.Filters.Add(item);
                }

                // The key cannot already exist because the lookup above missed, so Add does not
                // throw here.
                soundEvents.Add(soundEvent.FullName, soundEvent);
            }

            return soundEvent;
        }

        #region - 사운드 처리  -
        private void HandleSound( Spine.Event e, SoundEvent soundEvent )
        {
            // In query mode the Conditions filter check is skipped: the query receives the String
            // payload and Conditions. A true result plays Output, and an empty Output plays
            // nothing. A false result plays the original payload.
            if (QuerySoundEvent)
            {
                soundQuery.Success = false;
                soundQuery.Input = e.String;
                soundQuery.Conditions = Conditions;
				if( GameSystem.Query( soundQuery ) )
				{
					if( !StringExtMethod.IsNullOrEmpty( soundQuery.Output ) )
					{
						MasterAudio.PlaySound3DAtVector3( soundQuery.Output, tr.position );
					}
				}
				else
				{
					MasterAudio.PlaySound3DAtVector3( soundQuery.Input, tr.position );
				}
                return;
            }
            
            // 사운드 필터가 전부 일치하지 않으면 이벤트 발생 X
            if ( !ContainAllFilters( Conditions, soundEvent.Filters ) )
            {
                return; 
            }

            string str = e.String;

			MasterAudio.PlaySound3DAtVector3(str, tr.position);
        }

        private void HandleSoundStop(Spine.Event e)
        {
            // MasterAudio stops every playing instance of the sound group named by the String
            // payload.
            MasterAudio.StopAllOfSound(e.String);
        }

        private void HandleBGM(Spine.Event e)
        {
            MasterAudio.StartPlaylist(e.String);
        }

        /// <summary>
        /// The payload is not used; the current playlist is simply stopped.
        /// </summary>
        private void HandleBGMStop(Spine.Event e)
        {
            MasterAudio.StopPlaylist();
        }

        private void HandleBGMNext(Spine.Event e)
        {
            MasterAudio.TriggerNextPlaylistClip();
        }
        #endregion

        private void HandleFX(Spine.Event e, FXEvent fxEvent)
        {
            // Set before any check, so the event counts as processed even when the query or
            // filters end up playing nothing.
            fxHappenedMsg.IsProcessed = true;

            // Mirrors HandleSound: a successful query plays Output only if non-empty, a failed
            // query plays the raw payload, and in both cases the filters are not checked.
            if (QueryFXEvent)
            {
                fxQuery.Success = false;
                fxQuery.Input = e.String;
                fxQuery.Conditions = Conditions;
				if( GameSystem.Query( fxQuery ) )
				{
					if( !StringExtMethod.IsNullOrEmpty( fxQuery.Output ) )
					{
						this.PlayFX( fxQuery.Output, fxEvent );
					}
				}
				else
				{
					this.PlayFX( fxQuery.Input, fxEvent );
				}
                return;
            }

			if( !ContainAllFilters( Conditions, fxEvent.Filters ) )
            { 
                return; 
            }

            this.PlayFX( e.String, fxEvent );
        }

        /// <summary>
        /// Bone WorldX and WorldY are in skeleton space with z set to 0, and TransformPoint moves
        /// them into world space. Example: a bone at (1, 2) under an unscaled, unrotated transform
        /// at (10, 0, 0) yields (11, 2, 0). An unknown bone name logs a warning and leaves Fx
        /// unchanged.
        /// </summary>
        private void PlayFX( string fxName, FXEvent fxEvent )
        {
            // FX이름과 본 이름을 가지고 이펙트를 출력한다
            Bone bone = skelAnim.Skeleton.FindBone(fxEvent.Bone);
            if( bone == null )
            {
                Debug.LogWarning("SpineAssistant.PlayFX(): No such bone: " + fxEvent.Bone);
                return;
            }
            var spos = new Vector3(bone.WorldX, bone.WorldY, 0);            
            Vector3 worldPos = tr.TransformPoint(spos);

            PlaygroundParticlesC fx = PlaygroundEx.Play( fxName, worldPos );

            // 외부에 이펙트 인스턴스 공개 - 
            fxHappenedMsg.Fx = fx;
        }

        // 이벤트에 실려있는 문자열 해석
        private FXEvent ParseFXEvent(Spine.Event e)
        {
            // Example: FX.Hand.Night.Rain yields Bone Hand and Filters Night and Rain. FX alone
            // splits into one segment and returns null after logging an error.
            string evtName = e.Data.Name;
            FXEvent fxEvent = fxEvents.GetOrDefault(evtName);
            if (fxEvent == null)
            {
                // 아직 등록되지 않은 FX이면, 가공해서 흡수 합병
                fxEvent = new FXEvent();
                fxEvent.FullName = evtName;

                string[] filters = evtName.Split(DOT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

                if (filters.Length < 2)
                {
                    Debug.LogError("SpineAssistant.ParseFXEvent(): Bone parameter required: " + evtName );
                    return null;
                }

                // 출력하고자 하는 위치에 기준이 되는 본 이름이 필요하다.
                // 예: FX.행위해라.손바닥이펙트.스탯.마나.빨간포션
                //     본 이름은 항상 첫번째 전달 항목이다.
                fxEvent.Bone = filters[1];

                for (int i = 2; i < filters.Length; ++i)
                {
                    string item = filters[i];
                    fxEvent.Filters.Add(item);
                }

                fxEvents.Add(fxEvent.FullName, fxEvent);
            }
             
            return fxEvent;
        }
        
        // conditions 에 list의 필터가 모두 정의되어 있나 확인
        private bool ContainAllFilters( Dictionary<string, string> conditions, List<string> list )
        {
            // Only keys are compared; the values in conditions are ignored. An empty list returns
            // true.
            for (int i = 0; i < list.Count; ++i)
            {
                string key = list[i];
                if ( !conditions.ContainsKey(key) )
                {
                    return false;
                }
            }

            return true;
        }
	}
}
