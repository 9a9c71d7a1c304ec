// Stand-in for the Spine Unity components (SkeletonRenderer, SkeletonAnimation, SkeletonExtensions): a skeleton on placeholder data whose animation state advances each frame by Time.deltaTime * timeScale; draws nothing.
using UnityEngine;

namespace Spine.Unity
{
	public class SkeletonRenderer : MonoBehaviour
	{
		public string initialSkinName = "default";

		[System.NonSerialized] Spine.Skeleton _skeleton;

		/// <summary>The skeleton, made on first use from placeholder data (the skeleton art is absent).</summary>
		public Spine.Skeleton Skeleton { get { Initialize(false); return _skeleton; } }
		public Spine.Skeleton skeleton { get { return Skeleton; } }

		protected bool valid { get { return _skeleton != null; } }

		protected virtual void Awake()
		{
			Initialize(false);
		}

		/// <summary>Builds the skeleton unless it exists (or overwrite is set).</summary>
		public virtual void Initialize(bool overwrite)
		{
			if (_skeleton != null && !overwrite)
				return;
			_skeleton = new Spine.Skeleton(SkeletonData.Placeholder(name));
			if (!string.IsNullOrEmpty(initialSkinName) && initialSkinName != "default")
				_skeleton.SetSkin(initialSkinName);
		}
	}

	public class SkeletonAnimation : SkeletonRenderer
	{
		public float timeScale = 1f;
		public bool loop;
		[SerializeField] string _animationName;

		[System.NonSerialized] Spine.AnimationState _state;

		public Spine.AnimationState AnimationState { get { Initialize(false); return _state; } }
		public Spine.AnimationState state { get { return AnimationState; } }

		/// <summary>Name of the animation on track 0; setting it plays that animation (looping as loop says).</summary>
		public string AnimationName
		{
			get
			{
				if (!valid)
					return _animationName;
				TrackEntry entry = _state.Tracks.Count > 0 ? _state.Tracks.Items[0] : null;
				return entry == null ? null : entry.Animation.Name;
			}
			set
			{
				_animationName = value;
				if (!valid)
					return;
				if (string.IsNullOrEmpty(value))
					_state.ClearTracks();
				else
					_state.SetAnimation(0, value, loop);
			}
		}

		public override void Initialize(bool overwrite)
		{
			if (valid && !overwrite)
				return;
			base.Initialize(overwrite);
			_state = new Spine.AnimationState(new AnimationStateData(Skeleton.Data));
			if (!string.IsNullOrEmpty(_animationName))
				_state.SetAnimation(0, _animationName, loop);
		}

		void Update()
		{
			Update(Time.deltaTime);
		}

		/// <summary>Advances the animation state by deltaTime * timeScale.</summary>
		public void Update(float deltaTime)
		{
			if (!valid)
				return;
			_state.Update(deltaTime * timeScale);
		}
	}

	public static class SkeletonExtensions
	{
		public static void SetColor(this Spine.Skeleton skeleton, Color color)
		{
			skeleton.R = color.r;
			skeleton.G = color.g;
			skeleton.B = color.b;
			skeleton.A = color.a;
		}
	}
}
