// Stand-in for the Unity editor's animator controllers (UnityEditor.Animations): layers, state machines, states.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace UnityEditor.Animations
{
    public class AnimatorController : RuntimeAnimatorController
    {
        public AnimatorControllerLayer[] layers { get; } = { new AnimatorControllerLayer() };

        public static AnimatorController CreateAnimatorControllerAtPath(string path)
        {
            var controller = new AnimatorController { name = Path.GetFileNameWithoutExtension(path) };
            // The asset lives only in this stub's in-memory database. The Unity editor writes a
            // controller file at that path.
            AssetDatabase.CreateAsset(controller, path);
            return controller;
        }

        internal override bool HasState(int layerIndex, int stateID) =>
            layerIndex < layers.Length && layers[layerIndex].stateMachine.states.Any(s => Animator.StringToHash(s.state.name) == stateID);
    }

    public class AnimatorControllerLayer
    {
        public AnimatorStateMachine stateMachine { get; } = new AnimatorStateMachine();
    }

    public struct ChildAnimatorState
    {
        public AnimatorState state { get; set; }
    }

    public class AnimatorStateMachine : UnityEngine.Object
    {
        readonly List<ChildAnimatorState> children = new List<ChildAnimatorState>();
        public ChildAnimatorState[] states => children.ToArray();
        public AnimatorState defaultState { get; set; }

        /// <summary>The first state added becomes the default.</summary>
        public AnimatorState AddState(string name)
        {
            var state = new AnimatorState { name = name };
            children.Add(new ChildAnimatorState { state = state });
            if (defaultState == null) defaultState = state;
            return state;
        }
    }

    public class AnimatorState : UnityEngine.Object
    {
        public Motion motion { get; set; }
    }
}
