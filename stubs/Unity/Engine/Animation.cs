// Stand-in for Unity (UnityEngine animation: Animator, RuntimeAnimatorController, AnimationCurve, Keyframe, Gradient):
// nothing is animated; parameters and keys are kept as set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }

        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }

        public float alpha;
        public float time;
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = colorKeys != null ? (GradientColorKey[])colorKeys.Clone() : new GradientColorKey[0];
            _alphaKeys = alphaKeys != null ? (GradientAlphaKey[])alphaKeys.Clone() : new GradientAlphaKey[0];
        }
    }

    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        private int _tagHash;

        public int tagHash => _tagHash;
    }

    public class Animator : Behaviour
    {
        private sealed class Parameters : IStandInState<Parameters>
        {
            public Dictionary<int, bool> Bools = new Dictionary<int, bool>();
            public HashSet<int> Triggers = new HashSet<int>();
            public Parameters Copy() => new Parameters { Bools = new Dictionary<int, bool>(Bools), Triggers = new HashSet<int>(Triggers) };
        }

        private Owned<Parameters> _parameters;

        private Dictionary<int, bool> Bools => _parameters.Of(this).Bools;
        private HashSet<int> Triggers => _parameters.Of(this).Triggers;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public bool fireEvents { get; set; } = true;

        // A stable hash of the name (FNV-1a), the same for every call with the same text.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? string.Empty) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        /// <summary>
        /// No controller defines the parameters here, so any name is accepted: a name never set
        /// reads false, and SetBool creates its entry.
        /// </summary>
        public bool GetBool(string name) => Bools.TryGetValue(StringToHash(name), out bool value) && value;
        public void SetBool(string name, bool value) => Bools[StringToHash(name)] = value;
        /// <summary>
        /// A trigger stays set until ResetTrigger or Rebind, because no transition ever consumes it
        /// as Unity's state machine would.
        /// </summary>
        public void SetTrigger(string name) => Triggers.Add(StringToHash(name));
        public void ResetTrigger(string name) => Triggers.Remove(StringToHash(name));

        // No state machine runs: every layer sits in an untagged default state.
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;

        /// <summary>
        /// Unlike Unity, which advances the animator by deltaTime, this does nothing, so no state,
        /// parameter or transform changes.
        /// </summary>
        public void Update(float deltaTime) { }

        public void Rebind()
        {
            Bools.Clear();
            Triggers.Clear();
        }
    }
}
