// Stand-in for Unity's event system (UnityEngine.EventSystems): UIBehaviour, EventSystem (current,
// selected object), event data, the pointer, drag and selection handler interfaces, and
// ExecuteEvents to send an event to an object or to the nearest handler up its parents. There is no
// input module and no raycasting: the host sends pointer events itself through ExecuteEvents.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }

        protected virtual void OnEnable() { }

        protected virtual void OnDisable() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();

        private GameObject _currentSelected;
        private bool _selectionGuard;
        private BaseEventData _dummyData;

        /// <summary>The first enabled event system, or null when none is enabled.</summary>
        public static EventSystem current => Systems.Count > 0 ? Systems[0] : null;

        public GameObject currentSelectedGameObject => _currentSelected;

        internal bool alreadySelecting => _selectionGuard;

        private BaseEventData baseEventDataCache => _dummyData ??= new BaseEventData(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, baseEventDataCache);

        /// <summary>Sends OnDeselect to the old selection and OnSelect to the new one, as Unity does.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }

            _selectionGuard = true;
            try
            {
                if (selected == _currentSelected) return;
                ExecuteEvents.Execute(_currentSelected, pointer, ExecuteEvents.deselectHandler);
                _currentSelected = selected;
                ExecuteEvents.Execute(_currentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                _selectionGuard = false;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Systems.Add(this);
        }

        protected override void OnDisable()
        {
            Systems.Remove(this);
            base.OnDisable();
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; } = InputButton.Left;
        /// <summary>Pointer movement since the last event, in screen pixels.</summary>
        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    /// <summary>
    /// Sends events to the handlers of an object. Only components that are active and enabled
    /// (Behaviour.isActiveAndEnabled) on an object active in the hierarchy receive them.
    /// </summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (!(data is T typed))
                throw new ArgumentException(string.Format("Invalid type: {0} passed to event expecting {1}", data?.GetType(), typeof(T)));
            return typed;
        }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } =
            (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));

        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } =
            (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } =
            (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));

        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } =
            (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));

        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } =
            (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));

        public static EventFunction<IDragHandler> dragHandler { get; } =
            (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));

        public static EventFunction<ISelectHandler> selectHandler { get; } =
            (h, d) => h.OnSelect(d);

        public static EventFunction<IDeselectHandler> deselectHandler { get; } =
            (h, d) => h.OnDeselect(d);

        /// <summary>Sends the event to every handler on target; true when at least one received it.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = GetEventList<T>(target);
            foreach (T handler in handlers)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        /// <summary>
        /// Sends the event to the nearest object, from root up through its parents, that has a
        /// handler for it; returns that object, or null when none handled it.
        /// </summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            foreach (Transform t in GetEventChain(root))
            {
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            }
            return null;
        }

        private static List<Transform> GetEventChain(GameObject root)
        {
            var chain = new List<Transform>();
            if (root == null) return chain;
            for (Transform t = root.transform; t != null; t = t.parent) chain.Add(t);
            return chain;
        }

        private static List<T> GetEventList<T>(GameObject go) where T : IEventSystemHandler
        {
            var results = new List<T>();
            if (go == null || !go.activeInHierarchy) return results;
            foreach (Component component in go.GetComponents<Component>())
            {
                if (!(component is T handler)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                results.Add(handler);
            }
            return results;
        }
    }
}
