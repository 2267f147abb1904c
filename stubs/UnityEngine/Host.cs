// Stand-in for the Unity player's loop: the scene's objects, message delivery by name, frames, coroutines,
// Time and Input. A test or the example plays the host's part through Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEditor;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static readonly List<GameObject> scene = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Object> destroyAtEndOfFrame = new List<Object>();

        /// <summary>Runs one frame: Start once, Update, coroutines, LateUpdate, what Destroy was given, OnDrawGizmos, delayCall.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Gizmos.drawn.Clear();
            foreach (var behaviour in Live())
            {
                if (behaviour.started || !behaviour.enabled) continue;
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            Broadcast("Update", true);
            foreach (var routine in coroutines.ToArray())
            {
                if (!routine.owner || !routine.owner.gameObject.activeInHierarchy) routine.done = true;
                if (!routine.done) routine.Step();
                if (routine.done) coroutines.Remove(routine);
            }
            Broadcast("LateUpdate", true);
            for (; destroyAtEndOfFrame.Count > 0; destroyAtEndOfFrame.RemoveAt(0)) Object.DestroyImmediate(destroyAtEndOfFrame[0]);
            Broadcast("OnDrawGizmos", false);
            var calls = EditorApplication.delayCall;
            EditorApplication.delayCall = null;
            calls?.Invoke();
            Input.Clear();
        }

        /// <summary>Empties the scene and resets the clock, the input and the scene lists.</summary>
        public static void Reset()
        {
            foreach (var go in scene.Where(go => !go.transform.parent).ToArray()) Object.DestroyImmediate(go);
            scene.Clear();
            destroyAtEndOfFrame.Clear();
            coroutines.Clear();
            Time.Advance(0f, true);
            Input.Clear();
            Gizmos.drawn.Clear();
            Application.Reset();
            SceneManager.Reset();
            Resources.Reset();
            EditorApplication.delayCall = null;
        }

        /// <summary>Sets a serialized field, private or public, as a scene file would before Awake.</summary>
        public static void Set(object target, string field, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, Members | BindingFlags.DeclaredOnly);
                if (info == null) continue;
                info.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        static IEnumerable<Behaviour> Live() =>
            scene.ToArray().Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<Behaviour>().ToArray())
                .Where(b => b.awoken && !b.destroyed && b.gameObject.activeInHierarchy);

        static void Broadcast(string message, bool enabledOnly)
        {
            foreach (var behaviour in Live())
            {
                if (behaviour.destroyed || (enabledOnly && (!behaviour.enabled || !behaviour.started))) continue;
                Send(behaviour, message);
            }
        }

        internal static void Activate(Behaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.destroyed) Send(behaviour, "OnEnable");
        }

        /// <summary>Calls a message method found by name, private or public; an exception is logged, as Unity does.</summary>
        internal static void Send(Behaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            MethodInfo method;
            lock (messages)
            {
                if (!messages.TryGetValue((type, message), out method))
                {
                    for (var t = type; method == null && t != null; t = t.BaseType)
                    {
                        method = t.GetMethod(message, Members | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    messages[(type, message)] = method;
                }
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            coroutine.Step();
            if (!coroutine.done) coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        object wait;

        /// <summary>Runs until the next yield: a nested IEnumerator runs first to its end, and every wait lasts a frame at least.</summary>
        internal void Step()
        {
            if (wait is WaitUntil until && !until.predicate()) return;
            try
            {
                while (stack.Count > 0 && !done)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    wait = top.Current;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            done = true;
        }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    /// <summary>
    /// A WaitForEndOfFrame is treated like any other yield here, so the routine resumes in the next
    /// frame's coroutine step, after Update; Unity resumes it at the end of the same frame, after
    /// rendering.
    /// </summary>
    public sealed class WaitForEndOfFrame { }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// The clock moves only by the delta the host passes in. realtimeSinceStartup is not read
        /// from a real clock as in Unity, and with no timeScale in this stub, deltaTime and time
        /// always equal their unscaled values; in Unity they differ whenever timeScale is not 1.
        /// </summary>
        internal static void Advance(float delta, bool reset = false)
        {
            if (reset) time = unscaledTime = realtimeSinceStartup = frameCount = 0;
            else frameCount++;
            deltaTime = unscaledDeltaTime = delta;
            time += delta;
            unscaledTime += delta;
            realtimeSinceStartup += delta;
        }
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    /// <summary>
    /// Only the phase is kept here, while Unity's Touch also carries position, fingerId and more.
    /// </summary>
    public struct Touch
    {
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<int> buttonsDown = new HashSet<int>();
        static Touch[] touches = new Touch[0];

        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];

        /// <summary>The host presses a mouse button for the next frame.</summary>
        public static void SetMouseButtonDown(int button) => buttonsDown.Add(button);

        /// <summary>The host sets the touches of the next frame.</summary>
        public static void SetTouches(params Touch[] frameTouches) => touches = frameTouches;

        internal static void Clear()
        {
            buttonsDown.Clear();
            touches = new Touch[0];
        }
    }
}
