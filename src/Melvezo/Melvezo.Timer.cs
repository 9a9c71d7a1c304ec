/*
 * Provides timing helpers over several time sources. Timer measures real seconds since its last
 * Reset, and a shared Instance backs BeginMeasure and EndMeasure. Clock turns a ClockType into a
 * reading in seconds, which TimeTracker, PeriodicUpdate and LingeredUpdate all use. TimeTracker
 * reports progress through an interval, PeriodicUpdate fires an action repeatedly, and
 * LingeredUpdate fires one action once. The last two can be driven either by passing frame deltas
 * or by polling their clock.
 */
using System;
using UnityEngine;
using Object=UnityEngine.Object;

namespace Melvezo {
	public class Timer {
		/// <summary>
		/// BeginMeasure and EndMeasure share this one instance, so overlapping measurements reset
		/// each other.
		/// </summary>
		public static Timer Instance = new Timer();

		public float            BaseTime;

		public Timer() {
			Reset();
		}
		public void Reset() {
			BaseTime = TimeEx.RealtimeSinceStartup;
		}
		public float Elapsed { get {
			return TimeEx.RealtimeSinceStartup - BaseTime;	
		} }

		public static string NowString() {
			var now = DateTime.Now;
			// For example, 9:05:03 plus 42 ms gives "09:05:03:0042".
			return string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D4}", now.Hour, now.Minute, now.Second, now.Millisecond);
		}

		public static void BeginMeasure() {
			Instance.Reset();
		}
		public static float EndMeasure() {
			return Instance.Elapsed;
		}
	}

	// Clock이 제공하는 시간의 종류
	// 1. UnityRealtime: 유니티가 기동되고 흐른 실제 시간. TimeEx.RealtimeSinceStartup을 쓴다.
	// 2. UnityFrameTime / UnityFixedFrameTime: Time.time과 Time.fixedTime
	// 3. DateTime: System.DateTime을 기준으로 처음 사용된 시점부터 흐른 시간
	public struct Clock {
		/// <summary>
		/// Set when Clock's statics are first initialized, so DateTime readings count from that
		/// moment, not from application start.
		/// </summary>
		private static DateTime baseTime = DateTime.Now;
		public ClockType Type;

		public Clock( ClockType type=ClockType.UnityFrameTime ) {
			Type = type;
		}
		public float GetTime() {
			return Time(Type);
		}

		public static float Time( ClockType type ) {
			switch ( type ) {
				case ClockType.UnityRealtime:		return TimeEx.RealtimeSinceStartup;
				case ClockType.UnityFrameTime:		return UnityEngine.Time.time;
				case ClockType.UnityFixedFrameTime:	return UnityEngine.Time.fixedTime;
				case ClockType.DateTime:
				// Any unrecognized ClockType falls through to the DateTime reading.
				default:							return (float)(DateTime.Now-baseTime).TotalSeconds;
			}
		}
	}
	public struct TimeTracker {
	#region member variables
		public Clock		Clock;
		public float		BaseTime;
		public float		Interval;
		public float		StartDelay;
	#endregion
	#region Creation
		/// <summary>
		/// The overloads differ only in defaults: a 1-second interval and no start delay.
		/// </summary>
		public static TimeTracker Create( ClockType clockType=ClockType.UnityFrameTime ) {
			var t = new TimeTracker();
			t.Clock = new Clock(clockType);
			t.StartDelay = 0f;
			t.Interval = 1f;
			t.Reset();
			return t;
		}
		public static TimeTracker Create( float interval, ClockType clockType=ClockType.UnityFrameTime ) {
			var t = new TimeTracker();
			t.Clock = new Clock(clockType);
			t.StartDelay = 0f;
			t.Interval = interval;
			t.Reset();
			return t;
		}
		public static TimeTracker Create( float startDelay, float interval, ClockType clockType=ClockType.UnityFrameTime ) {
			var t = new TimeTracker();
			t.Clock = new Clock(clockType);
			t.StartDelay = startDelay;
			t.Interval = interval;
			t.Reset();
			return t;
		}
	#endregion
	#region Information
		public float CurrentTime		{ get { return Clock.GetTime(); } }
		/// <summary>
		/// Stays 0 until StartDelay has passed. For example, with base 10 and delay 2, a reading of
		/// 11 gives 0 and a reading of 13 gives 1.
		/// </summary>
		public float ElapsedTime		{ get { return Mathf.Max(Clock.GetTime()-BaseTime-StartDelay, 0f); } }
		/// <summary>
		/// This value is unclamped. With an Interval of 0 it becomes Infinity, or NaN while
		/// ElapsedTime is 0.
		/// </summary>
		public float IntervalRate		{ get { return ElapsedTime / Interval; } }
		public float IntervalRate01		{ get { return Mathf.Clamp01(IntervalRate); } }
		public float InverseIntervalRate01	{ get { return 1f-Mathf.Clamp01(ElapsedTime/Interval); } }
		public bool  IsIntervalOver		{ get { return ElapsedTime >= Interval; } }
		public bool  IsStarted			{ get { return ElapsedTime > 0f; } }

		/// <summary>
		/// Reading this property has a side effect: each true result moves BaseTime ahead by
		/// Interval and keeps the remainder. With Interval 1 and 2.5 s elapsed, reads return true,
		/// true, then false. Because TimeTracker is a struct, a read through a copy loses that
		/// advance.
		/// </summary>
		public bool IsPeriodOver {
			get {
				var elapsed = ElapsedTime >= Interval;
				if ( elapsed ) BaseTime += Interval;	// carry over...
				return elapsed;
			}
		}
	#endregion
	#region Control
		public void Reset() {
			BaseTime = Clock.GetTime();
		}
		public void Reset( float interval ) {
			BaseTime = Clock.GetTime();
			Interval = interval;
		}
		public void Reset( float startDelay, float interval ) {
			BaseTime = Clock.GetTime();
			StartDelay = startDelay;
			Interval = interval;
		}
	#endregion
	}

	// also carry over...
	public class PeriodicUpdate {
	#region member variables
		/// <summary>
		/// The delegate is invoked without a null check, so it must be set through Reset before any
		/// Update runs.
		/// </summary>
		public Action           Action;
		public float			Period;
		public float            TimeElapsed;
		public float			BaseTime;
		public ClockType		ClockType = ClockType.UnityFrameTime;
	#endregion
	#region Creation
		public PeriodicUpdate() {}
		public PeriodicUpdate( Action action, float period, ClockType clockType=ClockType.UnityFrameTime ) {
			Reset(action, period, clockType);
		}
	#endregion
	#region Control
		public void Reset( Action action, float period, ClockType clockType=ClockType.UnityFrameTime ) {
			Action = action;
			Period = period;
			TimeElapsed = 0f;
			ClockType = clockType;
			BaseTime = Clock.Time(clockType);
		}
		/// <summary>
		/// Delta mode keeps the overshoot and fires at most once per call. With Period 1, a delta
		/// of 2.5 fires once and leaves 1.5, so the next call fires again even with a delta of 0.
		/// </summary>
		public void Update( float delta ) {
			TimeElapsed += delta;
			if ( TimeElapsed >= Period ) {
				TimeElapsed -= Period;
				Action();
			}
		}
		/// <summary>
		/// Clock mode resets the base to the current reading, which drops the overshoot; it does
		/// not touch TimeElapsed.
		/// </summary>
		public void Update() {
		    float currentTime = Clock.Time(ClockType);
			if ( (currentTime-BaseTime) >= Period ) {
				BaseTime = currentTime;
				Action();
			}
		}
	#endregion
	}

	// have not carry over...
	public class LingeredUpdate {
	#region member variables
		public Action           Action;
		public float            Delay;
		public float			TimeElapsed;
		public float			BaseTime;
		public bool				Executed;
		public ClockType		ClockType = ClockType.UnityFrameTime;
	#endregion
	#region Creation
		public LingeredUpdate() {}
		public LingeredUpdate( Action action, float delay, ClockType clockType=ClockType.UnityFrameTime ) {
			Reset(action, delay, clockType);
		}
	#endregion
	#region Control
		public void Reset( Action action, float delay, ClockType clockType=ClockType.UnityFrameTime  ) {
			Action = action;
			Delay = delay;
			TimeElapsed = 0f;
			ClockType = clockType;
			BaseTime = Clock.Time(clockType);
			Executed = false;
		}
		/// <summary>
		/// This overload keeps the current Action and ClockType.
		/// </summary>
		public void Reset( float delay ) {
			Delay = delay;
			TimeElapsed = 0f;
			BaseTime = Clock.Time(ClockType);
			Executed = false;
		}
		public void Update( float delta ) {
		    if ( Executed ) return;
			TimeElapsed += delta;
			if ( TimeElapsed >= Delay ) {
				// Executed is set only after Action returns, so an exception thrown by Action
				// leaves the action due again on the next call.
				Action();
                Executed = true;
            }
		}
		public void Update() {
            if ( Executed ) return;
		    float currentTime = Clock.Time(ClockType);
			if ( (currentTime-BaseTime) >= Delay ) {
				Action();
                Executed = true;
			}
		}
	#endregion
	}
}
