// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and Transform.
// The host's loop that drives them is in Host.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>As in Unity, the object goes at the end of the frame; until then it is still there.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) Host.destroyAtEndOfFrame.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyObject();
        }

        internal virtual void DestroyObject() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

        /// <summary>
        /// Anything but a GameObject is copied field by field here. Instantiating a Component
        /// therefore gives a copy that still points at the original gameObject and is absent from
        /// its component list; Unity clones the whole GameObject and returns the clone's component.
        /// </summary>
        internal virtual Object Clone() => (Object)MemberwiseClone();

        public static T FindFirstObjectByType<T>() where T : Object =>
            Host.scene.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().FirstOrDefault();

        /// <summary>No scene is ever unloaded here, so every object already outlives a scene load.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            Host.scene.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var graphic = typeof(UI.Graphic).IsAssignableFrom(componentType) ? GetComponent<UI.Graphic>() : null;
            if (graphic)
            {
                Debug.LogError($"{name} already has a graphic ({graphic.GetType().Name}), so no {componentType.Name} can be added");
                return null;
            }

            // RequireComponent is not read here, whereas Unity adds required components first.
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            // A plain Transform also replaces components[0] here, whereas Unity refuses a second
            // Transform and returns null.
            if (component is Transform replacement)
            {
                // A RectTransform takes the Transform's place, its values and its place in the hierarchy.
                var old = transform;
                replacement.localPosition = old.localPosition;
                replacement.localRotation = old.localRotation;
                replacement.localScale = old.localScale;
                replacement.parentTransform = old.parentTransform;
                if (old.parentTransform) old.parentTransform.children[old.GetSiblingIndex()] = replacement;
                replacement.children.AddRange(old.children);
                foreach (var child in replacement.children) child.parentTransform = replacement;
                components[0] = replacement;
                return replacement;
            }

            components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) Host.Activate(behaviour);
            return component;
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Only this object's behaviours are told, even under an inactive parent. Unity also
            // notifies children whose activeInHierarchy changes, and it wakes nothing while
            // activeInHierarchy stays false.
            foreach (var behaviour in components.OfType<Behaviour>().ToArray())
            {
                if (value) Host.Activate(behaviour);
                else if (behaviour.awoken && behaviour.enabled) Host.Send(behaviour, "OnDisable");
            }
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        /// <summary>Calls the named method on every behaviour of this object, as Unity delivers its messages.</summary>
        public void SendMessage(string methodName)
        {
            // A missing method is skipped silently; by default Unity's SendMessage logs an error
            // when nothing receives the message.
            foreach (var behaviour in components.OfType<Behaviour>().ToArray())
            {
                if (!behaviour.destroyed) Host.Send(behaviour, methodName);
            }
        }

        internal override void DestroyObject()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyObject();
            var parent = transform.parent;
            foreach (var component in components.Skip(1).ToArray()) component.DestroyObject();
            if (parent) parent.children.Remove(transform);
            transform.destroyed = true;
            Host.scene.Remove(this);
            destroyed = true;
        }

        internal override Object Clone()
        {
            // Children and the Transform's values are not copied, so the clone is a root at the
            // origin; Unity clones the children and keeps position and rotation. Unity also copies
            // serialized fields only and remaps references into the cloned hierarchy, whereas here
            // every field is copied as is.
            var copy = new GameObject(name + "(Clone)");
            copy.activeSelf = false;
            foreach (var component in components.Skip(1))
            {
                var added = copy.AddComponent(component.GetType());
                for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(Host.Members | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(added, field.GetValue(component));
                    }
                }
            }
            copy.SetActive(activeSelf);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void SendMessage(string methodName) => gameObject.SendMessage(methodName);

        internal override void DestroyObject()
        {
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken, started;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (awoken && gameObject.activeInHierarchy) Host.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal override void DestroyObject()
        {
            if (awoken)
            {
                if (enabled && gameObject.activeInHierarchy) Host.Send(this, "OnDisable");
                Host.Send(this, "OnDestroy");
            }
            base.DestroyObject();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The coroutine starts even on an inactive object and runs its first step at once; Unity
        /// refuses it with an error there.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => routine.done = true;
    }

    public class ScriptableObject : Object { }

    public enum Space { World, Self }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parent) point = parent.InverseTransformPoint(point);
            var p = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            if (parent) parent.children.Remove(this);
            parentTransform = newParent;
            if (newParent) newParent.children.Add(this);
            // World scale is not kept; Unity's worldPositionStays also adjusts localScale.
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        /// <summary>
        /// Only direct children are matched, by exact name; Unity's Find also accepts '/' paths.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        /// <summary>A root object has no siblings here, so its index is 0.</summary>
        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Insert(Mathf.Clamp(index, 0, parent.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>The rectangle's size: sizeDelta plus the anchored share of the parent rectangle.</summary>
        internal Vector2 size => sizeDelta + (parent is RectTransform p ? Vector2.Scale(p.size, anchorMax - anchorMin) : Vector2.zero);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, around the pivot.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var s = size;
            float left = -pivot.x * s.x, bottom = -pivot.y * s.y;
            fourCornersArray[0] = TransformPoint(new Vector3(left, bottom));
            fourCornersArray[1] = TransformPoint(new Vector3(left, bottom + s.y));
            fourCornersArray[2] = TransformPoint(new Vector3(left + s.x, bottom + s.y));
            fourCornersArray[3] = TransformPoint(new Vector3(left + s.x, bottom));
        }
    }
}
