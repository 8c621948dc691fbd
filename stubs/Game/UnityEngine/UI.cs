// Stand-in for Unity's UI, event system, events and Addressables, as far as the plug-in and the
// game stand-in use them. Nothing is drawn: graphics hold what they would show.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay canvases put screen points straight into the world.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            // rect and cam are ignored and the result is always true. Unity gives false when the
            // point cannot be projected onto the rectangle's plane.
            worldPoint = screenPoint;
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture;
    }

    public sealed class GraphicRaycaster : Behaviour { }

    public static class LayoutRebuilder
    {
        // There is no layout pass to run: nothing is drawn.
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IDropHandler : IEventSystemHandler
    {
        void OnDrop(PointerEventData eventData);
    }

    public sealed class EventSystem : Behaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }

        public GameObject pointerDrag { get; set; }

        public Vector2 position { get; set; }

        public Camera pressEventCamera { get; set; }
    }

    /// <summary>How the event system hands an event to every handler on a game object.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);

        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag((PointerEventData)e);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag((PointerEventData)e);
        public static readonly EventFunction<IDropHandler> dropHandler = (h, e) => h.OnDrop((PointerEventData)e);

        /// <summary>
        /// Unity counts only the handlers it would call, so an object whose handlers are all
        /// disabled gives false there but true here. Unity also catches and logs a handler's
        /// exception, which this lets propagate.
        /// </summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = target.GetComponents<T>();
            foreach (var handler in handlers)
                if (handler is Behaviour { isActiveAndEnabled: true })
                    functor(handler, eventData);
            return handlers.Length > 0;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    /// <summary>
    /// Listeners added at run time, and persistent ones, which in the game come from the scene or
    /// prefab the event is saved in.
    /// </summary>
    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> persistent = new List<Delegate>(), listeners = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;

        protected IEnumerable<Delegate> Calls()
        {
            foreach (var call in persistent.ToArray())
                yield return call;
            foreach (var call in listeners.ToArray())
                yield return call;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        /// <summary>Stand-in: what a scene saves with the event.</summary>
        public void AddPersistentListener(UnityAction call) => persistent.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in Calls())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Calls())
                call(arg0);
        }
    }

    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => listeners.Add(call);

        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
        {
            foreach (UnityAction<T0, T1, T2, T3> call in Calls())
                call(arg0, arg1, arg2, arg3);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public sealed class AsyncOperationHandle<T>
    {
        internal AsyncOperationHandle(T result) => Result = result;

        public T Result { get; }

        /// <summary>The asset is in memory, so the load is done and a callback runs at once.</summary>
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add => value(this);
            remove { }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T>((T)(object)RoR2.GameAssets.Load((string)key));
    }
}
