// Stand-in for UnityEngine.EventSystems: UIBehaviour, the EventSystem (selection, pointer-over state), event data, raycast results, handler interfaces and EventTrigger.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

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

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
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

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IDropHandler : IEventSystemHandler
    {
        void OnDrop(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    /// <summary>Base of the UI components: the lifecycle messages as overridable methods.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }

        public GameObject pointerDrag { get; set; }

        public List<GameObject> hovered { get; } = new List<GameObject>();

        public RaycastResult pointerCurrentRaycast { get; set; }

        public RaycastResult pointerPressRaycast { get; set; }

        public Camera pressEventCamera => pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera;
    }

    public struct RaycastResult
    {
        private GameObject _gameObject;

        public BaseRaycaster module;
        public float distance;
        public Vector3 worldPosition;
        public Vector3 worldNormal;

        public GameObject gameObject
        {
            get => _gameObject;
            set => _gameObject = value;
        }
    }

    /// <summary>Base of the components that find what a pointer is over; a stand-in finds nothing by itself.</summary>
    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
    }

    /// <summary>The scene's EventSystem: the selected object and the pointer-over state. The first enabled one is current, as in Unity.</summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> _systems = new List<EventSystem>();

        private GameObject _currentSelected;
        private bool _selectionGuard;

        public static EventSystem current
        {
            get => _systems.Count > 0 ? _systems[0] : null;
            set
            {
                if (value != null && _systems.Remove(value))
                {
                    _systems.Insert(0, value);
                }
            }
        }

        public GameObject currentSelectedGameObject => _currentSelected;

        public bool alreadySelecting => _selectionGuard;

        /// <summary>
        /// Stand-in only: the object the pointer is over, as the input module's raycasts would report it. Null (the default) means
        /// the pointer is over nothing, so IsPointerOverGameObject is false. A run or a test sets it to put the pointer over UI.
        /// </summary>
        public GameObject pointerOverGameObject { get; set; }

        public bool IsPointerOverGameObject() => pointerOverGameObject != null;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            _selectionGuard = true;
            try
            {
                if (selected == _currentSelected)
                {
                    return;
                }

                GameObject previous = _currentSelected;
                Send<IDeselectHandler>(previous, h => h.OnDeselect(pointer));
                _currentSelected = selected;
                Send<ISelectHandler>(selected, h => h.OnSelect(pointer));
            }
            finally
            {
                _selectionGuard = false;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _systems.Add(this);
        }

        protected override void OnDisable()
        {
            _systems.Remove(this);
            base.OnDisable();
        }

        /// <summary>Calls the handler on every component of the object that implements it and is active and enabled, as ExecuteEvents does.</summary>
        internal static bool Send<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy)
            {
                return false;
            }

            bool handled = false;
            foreach (Component component in target.ComponentsSnapshot())
            {
                if (!(component is T handler) || component is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                try
                {
                    call(handler);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                handled = true;
            }

            return handled;
        }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
        Drag = 5,
        Drop = 6,
        Select = 9,
        Deselect = 10,
        BeginDrag = 13,
        EndDrag = 14
    }

    /// <summary>Forwards the events it receives to the callbacks of its entries for that event type.</summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, ISelectHandler, IDeselectHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        /// <summary>Not marked serializable: an instantiated copy of the trigger shares its entries in a list of its own.</summary>
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> _delegates = new List<Entry>();

        public List<Entry> triggers
        {
            get => _delegates;
            set => _delegates = value;
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in _delegates.ToArray())
            {
                if (entry.eventID == id)
                {
                    entry.callback?.Invoke(eventData);
                }
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);

        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);

        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);

        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);

        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);

        public virtual void OnBeginDrag(PointerEventData eventData) => Execute(EventTriggerType.BeginDrag, eventData);

        public virtual void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);

        public virtual void OnEndDrag(PointerEventData eventData) => Execute(EventTriggerType.EndDrag, eventData);

        public virtual void OnDrop(PointerEventData eventData) => Execute(EventTriggerType.Drop, eventData);

        public virtual void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);

        public virtual void OnDeselect(BaseEventData eventData) => Execute(EventTriggerType.Deselect, eventData);
    }
}
