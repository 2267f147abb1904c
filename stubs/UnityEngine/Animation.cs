// Stand-in for Unity's animation system: Animator records what it is told and answers HasState from its
// controller's states; clips record the time sampled; the legacy Animation holds clips and states by name.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal virtual bool HasState(int layerIndex, int stateID) => false;
    }

    public class Motion : Object { }

    public class AnimationClip : Motion
    {
        public float frameRate { get; set; } = 60f;
        public float length { get; set; }

        /// <summary>The time last sampled; there is no pose to apply here.</summary>
        public float sampledTime { get; private set; } = -1f;

        public void SampleAnimation(GameObject go, float time) => sampledTime = time;
    }

    public struct AnimatorStateInfo
    {
        readonly string state;
        internal AnimatorStateInfo(string state, float normalizedTime)
        {
            this.state = state;
            this.normalizedTime = normalizedTime;
        }
        public float normalizedTime { get; }
        public bool IsName(string name) => state == name;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        AnimatorStateInfo current;

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>The last trigger set.</summary>
        public string lastTrigger { get; private set; }

        public static int StringToHash(string name)
        {
            int hash = 0;
            // This simple loop gives hash values that differ from Unity's, so a hash saved from
            // Unity will not match one made here.
            foreach (char c in name) hash = hash * 31 + c;
            return hash;
        }

        public void Play(string stateName, int layer, float normalizedTime) => current = new AnimatorStateInfo(stateName, normalizedTime);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;

        /// <summary>Nothing is posed here, so a manual update has nothing to apply.</summary>
        public void Update(float deltaTime) { }

        /// <summary>
        /// Only the last name is kept: nothing is queued or consumed and no transition fires. In
        /// Unity a trigger stays set until a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => lastTrigger = name;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var value) && value;
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController && runtimeAnimatorController.HasState(layerIndex, stateID);
    }

    public class AnimationState
    {
        internal AnimationClip clip;
        public string name { get; internal set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float length => clip.length;
    }

    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        string playing;

        public AnimationState this[string name] => states.TryGetValue(name, out var state) ? state : null;
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public void AddClip(AnimationClip clip, string newName) => states[newName] = new AnimationState { clip = clip, name = newName };
        public bool IsPlaying(string name) => playing == name;

        public bool Play(string animation)
        {
            if (!states.ContainsKey(animation)) return false;
            playing = animation;
            return true;
        }
    }
}
