// Stand-in for the Spine runtime's animation state (AnimationState, AnimationStateData, TrackEntry): tracks advance over time and raise Start, Complete (each loop) and End; blank animations carry no events.
using System;

namespace Spine
{
	public class AnimationStateData
	{
		public SkeletonData SkeletonData { get; private set; }
		public AnimationStateData(SkeletonData skeletonData) { SkeletonData = skeletonData; }
	}

	public class TrackEntry
	{
		public event AnimationState.TrackEntryDelegate Start, End, Complete;
		public event AnimationState.TrackEntryEventDelegate Event;

		public int TrackIndex { get; internal set; }
		public Animation Animation { get; internal set; }
		public bool Loop { get; set; }
		public float TimeScale { get; set; } = 1f;
		public float TrackTime { get; set; }
		public float AnimationStart { get; set; }
		public float AnimationEnd { get; set; }

		/// <summary>Time within the animation: wraps when looping, holds at the end otherwise.</summary>
		public float AnimationTime
		{
			get
			{
				float duration = AnimationEnd - AnimationStart;
				if (Loop)
					return duration <= 0 ? AnimationStart : AnimationStart + TrackTime % duration;
				return Math.Min(TrackTime + AnimationStart, AnimationEnd);
			}
		}

		internal void OnStart() { Start?.Invoke(this); }
		internal void OnEnd() { End?.Invoke(this); }
		internal void OnComplete() { Complete?.Invoke(this); }

		public override string ToString() { return Animation == null ? "<none>" : Animation.Name; }
	}

	public class AnimationState
	{
		public delegate void TrackEntryDelegate(TrackEntry trackEntry);
		public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Spine.Event e);

		public event TrackEntryDelegate Start, End, Complete;
		public event TrackEntryEventDelegate Event;

		public AnimationStateData Data { get; private set; }
		public ExposedList<TrackEntry> Tracks { get; private set; } = new ExposedList<TrackEntry>();
		public float TimeScale { get; set; } = 1f;

		public AnimationState(AnimationStateData data)
		{
			Data = data;
		}

		/// <summary>Advances every track by delta (scaled by TimeScale and the entry's TimeScale). A looping
		/// entry raises Complete each time it wraps, a non-looping one once when it reaches its end.</summary>
		public void Update(float delta)
		{
			delta *= TimeScale;
			for (int i = 0; i < Tracks.Count; ++i)
			{
				TrackEntry entry = Tracks.Items[i];
				if (entry == null)
					continue;
				float before = entry.TrackTime;
				entry.TrackTime += delta * entry.TimeScale;
				float duration = entry.AnimationEnd - entry.AnimationStart;
				bool completed;
				if (entry.Loop)
					completed = duration > 0 ? Math.Floor(entry.TrackTime / duration) > Math.Floor(before / duration) : delta > 0;
				else
					completed = before < duration && entry.TrackTime >= duration;
				if (completed)
				{
					entry.OnComplete();
					Complete?.Invoke(entry);
				}
			}
		}

		/// <summary>Plays the named animation on the track; the entry it replaces raises End.</summary>
		public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
		{
			Animation animation = Data.SkeletonData.FindAnimation(animationName);
			if (animation == null)
				throw new ArgumentException("Animation not found: " + animationName, "animationName");
			return SetAnimation(trackIndex, animation, loop);
		}

		public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
		{
			if (animation == null)
				throw new ArgumentNullException("animation");
			Tracks.EnsureCount(trackIndex + 1);
			TrackEntry current = Tracks.Items[trackIndex];
			var entry = new TrackEntry
			{
				TrackIndex = trackIndex,
				Animation = animation,
				Loop = loop,
				AnimationStart = 0f,
				AnimationEnd = animation.Duration,
			};
			Tracks.Items[trackIndex] = entry;
			if (current != null)
			{
				current.OnEnd();
				End?.Invoke(current);
			}
			entry.OnStart();
			Start?.Invoke(entry);
			return entry;
		}

		/// <summary>Empties every track; each removed entry raises End.</summary>
		public void ClearTracks()
		{
			for (int i = 0; i < Tracks.Count; ++i)
			{
				TrackEntry current = Tracks.Items[i];
				if (current == null)
					continue;
				Tracks.Items[i] = null;
				current.OnEnd();
				End?.Invoke(current);
			}
		}
	}
}
