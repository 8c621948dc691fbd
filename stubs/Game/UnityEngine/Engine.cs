// Stand-in for the Unity engine's object model: objects, game objects, components, their
// messages (Awake, OnEnable, Start, FixedUpdate, Update, OnDisable, OnDestroy) and coroutines.
// Written from what the plug-in and the game stand-in call; no scene, physics or rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here: the object tests as null and its OnDisable and
        /// OnDestroy run during this call. Unity instead delays the destruction until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
                return;
            if (obj is GameObject gameObject)
                gameObject.DestroyTree();
            else if (obj is Component component)
                component.gameObject.Remove(component);
            obj.destroyed = true;
        }

        /// <summary>
        /// Copies a game object and its children: public fields are copied (a list into a new list),
        /// references into the copied tree point at the copies, the rest starts afresh.
        /// Prefabs are kept inactive, so the copy of one is made active.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copies = new Dictionary<Object, Object>();
            // Only a game object can be copied here, and a component passed in fails this cast.
            // Unity's Instantiate also takes a component, copies its game object and returns the
            // copy's matching component.
            var copy = ((GameObject)(Object)original).CopyTree(null, copies);
            foreach (var pair in copies)
                if (pair.Key is Component source)
                    CopySerializedFields(source, (Component)pair.Value, copies);
            // The copy is always made active here. Unity gives the copy the original's own active
            // state, so an inactive original gives an inactive copy.
            copy.SetActive(true);
            return (T)(Object)copy;
        }

        private static void CopySerializedFields(Component source, Component copy, Dictionary<Object, Object> copies)
        {
            for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(source);
                    if (value is IList list && value.GetType().IsGenericType)
                    {
                        var copied = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list)
                            copied.Add(Mapped(item, copies));
                        value = copied;
                    }
                    field.SetValue(copy, Mapped(value, copies));
                }
        }

        private static object Mapped(object value, Dictionary<Object, Object> copies) =>
            value is Object o && copies.TryGetValue(o, out var mapped) ? mapped : value;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            activeSelf = true;
            live.Add(this);
            Attach(new Transform());
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value)
                return;
            activeSelf = value;
            Propagate(activeInHierarchy);
        }

        private void Propagate(bool active)
        {
            foreach (var behaviour in components.OfType<Behaviour>().ToArray())
                behaviour.Activate(active);
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf)
                    child.gameObject.Propagate(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Required components come first; a required RectTransform takes the place of the
            // object's Transform, as in Unity.
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!typeof(Transform).IsAssignableFrom(required.m_Type0))
                {
                    if (!components.Any(required.m_Type0.IsInstanceOfType))
                        AddComponent(required.m_Type0);
                }
                else if (!required.m_Type0.IsInstanceOfType(transform))
                    Attach((Component)Activator.CreateInstance(required.m_Type0, true));
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour behaviour)
                behaviour.Activate(activeInHierarchy);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t)
            {
                if (transform != null)
                {
                    t.CopyFrom(transform);
                    components.Remove(transform);
                }
                transform = t;
            }
            components.Add(component);
        }

        internal void Remove(Component component)
        {
            if (component is Behaviour behaviour)
                behaviour.Deactivate(true);
            components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (var component in components.ToArray())
                Destroy(component);
            transform.SetParent(null);
            live.Remove(this);
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { activeSelf = false };
            copies[this] = copy;
            foreach (var component in components)
            {
                var made = component is Transform t ? (Transform)Activator.CreateInstance(t.GetType(), true) : (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(made);
                copies[component] = made;
            }
            copy.transform.CopyFrom(transform);
            copy.transform.SetParent(parent, true);
            foreach (var child in transform.children)
                child.gameObject.CopyTree(copy.transform, copies).activeSelf = child.gameObject.activeSelf;
            return copy;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (Component)(object)c);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true, awoken, active;
        internal bool started;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                enabledSelf = value;
                Activate(gameObject.activeInHierarchy);
            }
        }

        public bool isActiveAndEnabled => active;

        // Awake runs once, when the object is first active; OnEnable and OnDisable follow the
        // enabled flag and the object's active state.
        internal void Activate(bool objectActive)
        {
            if (!objectActive)
            {
                Deactivate(false);
                return;
            }
            if (!awoken)
            {
                awoken = true;
                Message("Awake");
            }
            if (enabledSelf && !active && this)
            {
                active = true;
                Message("OnEnable");
            }
            else if (!enabledSelf)
                Deactivate(false);
        }

        internal void Deactivate(bool destroying)
        {
            if (active)
            {
                active = false;
                Message("OnDisable");
            }
            if (destroying && awoken)
                Message("OnDestroy");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Message(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.MoveNext();
            return coroutine;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        private float resumeAt;
        internal bool done;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        internal void MoveNext()
        {
            // A yielded Coroutine is not waited for here, so the routine resumes on the next
            // frame. Unity holds the routine until the nested coroutine has finished.
            if (routine.Current is WaitForSeconds wait && Time.time < resumeAt)
                return;
            if (routine.Current is CustomYieldInstruction custom && custom.keepWaiting)
                return;
            done = !routine.MoveNext();
            if (!done && routine.Current is WaitForSeconds next)
                resumeAt = Time.time + next.seconds;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => !predicate();
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static float fixedTime => time;

        public static float unscaledTime => time;

        /// <summary>
        /// Fixed at Unity's default of 0.02 seconds and cannot be set, unlike Unity's
        /// fixedDeltaTime.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;

        /// <summary>
        /// Stand-in only: runs the engine's loop for the given seconds, one fixed step a frame:
        /// Start where due, then FixedUpdate, Update and the coroutines of every active behaviour.
        /// </summary>
        public static void Simulate(float seconds)
        {
            for (float end = time + seconds - fixedDeltaTime / 2; time < end;)
            {
                time += fixedDeltaTime;
                var behaviours = GameObject.live.SelectMany(g => g.components).OfType<Behaviour>().ToArray();
                foreach (var behaviour in behaviours.Where(b => b.isActiveAndEnabled && !b.started))
                {
                    behaviour.started = true;
                    behaviour.Message("Start");
                }
                foreach (var message in new[] { "FixedUpdate", "Update" })
                    foreach (var behaviour in behaviours.Where(b => b.isActiveAndEnabled && b.started))
                        behaviour.Message(message);
                foreach (var behaviour in behaviours.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled))
                {
                    foreach (var coroutine in behaviour.coroutines.ToArray())
                        coroutine.MoveNext();
                    behaviour.coroutines.RemoveAll(c => c.done);
                }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Only a world position is stored, with no local offset, so moving a parent leaves its
        /// children where they are. In Unity, children move with their parent.
        /// </summary>
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get; private set; }

        internal void CopyFrom(Transform other)
        {
            position = other.position;
            rotation = other.rotation;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            // Here the child is put exactly at the parent's position and any offset is dropped.
            // Unity keeps the child's local position, so the child lands at that offset from the
            // parent.
            if (!worldPositionStays && newParent)
                position = newParent.position;
        }

        public void SetAsLastSibling()
        {
            if (!parent)
                return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        public Rect rect => new Rect(Vector2.zero, sizeDelta);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Texture : Object { }

    public sealed class Sprite : Object { }

    public sealed class Camera : Behaviour { }
}
