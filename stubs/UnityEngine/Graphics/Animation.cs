// Stand-in for Unity's animation types (Animator, StateMachineBehaviour, legacy Animation, clips, states, events):
// blank placeholders that hold what is set on them; no animation data exists, so they carry no curves or events.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        // Placeholder clips have no keys; they last a fixed placeholder length.
        public const float PlaceholderLength = 1f;

        public float length { get; set; } = PlaceholderLength;
    }

    public class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public float time { get; set; }
    }

    // Legacy animation component: holds its clips and one state per clip.
    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        AnimationClip defaultClip;

        public bool playAutomatically { get; set; } = true;

        public AnimationClip clip
        {
            get { return defaultClip; }
            set
            {
                defaultClip = value;
                if (value != null && !states.ContainsKey(value.name))
                    states[value.name] = new AnimationState { clip = value, name = value.name };
            }
        }

        public AnimationState this[string name]
        {
            get { AnimationState s; return name != null && states.TryGetValue(name, out s) ? s : null; }
        }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public bool loop { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public class AnimationEvent
    {
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public float time { get; set; }
        public bool isFiredByLegacy { get; internal set; }
        public AnimationState animationState { get; internal set; }
        public AnimatorStateInfo animatorStateInfo { get; internal set; }
        public AnimatorClipInfo animatorClipInfo { get; internal set; }
    }

    // Attached to states of an animator controller; called as the animator enters, stays in and leaves them.
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash { get { return Animator.StringToHash(name); } }
    }

    public class Animator : Behaviour
    {
        // The hash of a name: CRC-32 of its UTF-8 bytes.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        // The placeholder animator has no controller, so it has no parameters.
        public AnimatorControllerParameter[] parameters { get { return new AnimatorControllerParameter[0]; } }

        string stateName;
        float stateStartTime;

        // Switches to the named state, from its start.
        public void Play(string stateName)
        {
            this.stateName = stateName;
            stateStartTime = Time.time;
        }

        // The animator's controller is art this repository does not hold, so it has no state behaviours.
        public T GetBehaviour<T>() where T : StateMachineBehaviour { return null; }
    }
}
