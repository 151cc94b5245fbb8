// Stand-in for UnityEngine.UI selectables (Selectable, Button, Toggle, ToggleGroup, Slider, Scrollbar): state, selection states, automatic navigation and the value events, as Unity's UI keeps them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Base of the interactive controls. Its selection state follows the pointer and selection events the EventSystem sends;
    /// automatic navigation picks the nearest enabled, interactable selectable in a direction by world position.
    /// </summary>
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        protected enum SelectionState
        {
            Normal,
            Highlighted,
            Pressed,
            Selected,
            Disabled
        }

        private static readonly List<Selectable> _enabledSelectables = new List<Selectable>();

        private bool _interactable = true;
        private bool _isPointerInside;
        private bool _isPointerDown;
        private bool _hasSelection;

        public bool interactable
        {
            get => _interactable;
            set
            {
                if (_interactable == value)
                {
                    return;
                }

                _interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }

                DoStateTransition(currentSelectionState, false);
            }
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable())
                {
                    return SelectionState.Disabled;
                }

                if (_isPointerDown)
                {
                    return SelectionState.Pressed;
                }

                if (_hasSelection)
                {
                    return SelectionState.Selected;
                }

                return _isPointerInside ? SelectionState.Highlighted : SelectionState.Normal;
            }
        }

        /// <summary>Interactable itself and allowed by the CanvasGroups above it.</summary>
        public virtual bool IsInteractable() => _interactable && CanvasGroup.GroupsAllowInteraction(transform);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!_enabledSelectables.Contains(this))
            {
                _enabledSelectables.Add(this);
            }

            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
            {
                _hasSelection = true;
            }

            _isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            _enabledSelectables.Remove(this);
            _isPointerInside = false;
            _isPointerDown = false;
            _hasSelection = false;
            base.OnDisable();
        }

        /// <summary>Applies the look of a selection state; the stand-in draws nothing, subclasses react to the state.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
        }

        private void EvaluateAndTransitionToSelectionState()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }

            DoStateTransition(currentSelectionState, false);
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (IsInteractable() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }

            _isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            _isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            _isPointerInside = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            _isPointerInside = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            _hasSelection = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            _hasSelection = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual Selectable FindSelectableOnUp() => FindSelectable(transform.rotation * Vector3.up);

        public virtual Selectable FindSelectableOnDown() => FindSelectable(transform.rotation * Vector3.down);

        public virtual Selectable FindSelectableOnLeft() => FindSelectable(transform.rotation * Vector3.left);

        public virtual Selectable FindSelectableOnRight() => FindSelectable(transform.rotation * Vector3.right);

        /// <summary>
        /// The enabled, interactable selectable that lies most nearly in the direction, measured from the edge of this one's rect:
        /// the one with the highest (distance along the direction) / (squared distance), as Unity's automatic navigation scores them.
        /// </summary>
        private Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 origin = transform.TransformPoint(PointOnRectEdge(transform as RectTransform, localDir));
            float bestScore = float.NegativeInfinity;
            Selectable best = null;
            foreach (Selectable candidate in _enabledSelectables)
            {
                if (candidate == this || candidate == null || !candidate.IsInteractable())
                {
                    continue;
                }

                var candidateRect = candidate.transform as RectTransform;
                Vector3 center = candidateRect != null ? (Vector3)candidateRect.rect.center : Vector3.zero;
                Vector3 toCandidate = candidate.transform.TransformPoint(center) - origin;
                float along = Vector3.Dot(dir, toCandidate);
                if (along <= 0f)
                {
                    continue;
                }

                float score = along / toCandidate.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        private static Vector3 PointOnRectEdge(RectTransform rect, Vector2 dir)
        {
            if (rect == null)
            {
                return Vector3.zero;
            }

            if (dir != Vector2.zero)
            {
                dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            }

            Rect r = rect.rect;
            return r.center + Vector2.Scale(r.size, dir * 0.5f);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => _onClick;
            set => _onClick = value;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }

            _onClick.Invoke();
        }
    }

    /// <summary>An on/off control. In a group, turning one on turns the others off; onValueChanged is raised only when isOn changes.</summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;
        private ToggleGroup _group;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public ToggleGroup group
        {
            get => _group;
            set => SetToggleGroup(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        protected override void OnEnable()
        {
            base.OnEnable();
            SetToggleGroup(_group, false);
        }

        protected override void OnDisable()
        {
            SetToggleGroup(null, false);
            base.OnDisable();
        }

        private void SetToggleGroup(ToggleGroup newGroup, bool setMemberValue)
        {
            if (_group != null)
            {
                _group.UnregisterToggle(this);
            }

            if (setMemberValue)
            {
                _group = newGroup;
            }

            if (newGroup != null && IsActive())
            {
                newGroup.RegisterToggle(this);
                if (_isOn)
                {
                    newGroup.NotifyToggleOn(this);
                }
            }
        }

        private void Set(bool value, bool sendCallback)
        {
            bool wasOn = _isOn;
            if (wasOn == value)
            {
                return;
            }

            _isOn = value;
            if (_group != null && _group.isActiveAndEnabled && IsActive())
            {
                if (_isOn || (!_group.AnyTogglesOn() && !_group.allowSwitchOff))
                {
                    _isOn = true;
                    _group.NotifyToggleOn(this, sendCallback);
                }
            }

            if (sendCallback && _isOn != wasOn)
            {
                onValueChanged.Invoke(_isOn);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }

            isOn = !isOn;
        }
    }

    /// <summary>Keeps at most one of its toggles on; unless allowSwitchOff is set, one stays on.</summary>
    [DisallowMultipleComponent]
    public class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> _toggles = new List<Toggle>();

        public bool allowSwitchOff { get; set; }

        protected override void Start()
        {
            EnsureValidState();
            base.Start();
        }

        protected override void OnEnable()
        {
            EnsureValidState();
            base.OnEnable();
        }

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            if (toggle == null || !_toggles.Contains(toggle))
            {
                throw new ArgumentException($"Toggle {toggle} is not part of ToggleGroup {this}");
            }

            foreach (Toggle other in _toggles.ToArray())
            {
                if (other == toggle)
                {
                    continue;
                }

                if (sendCallback)
                {
                    other.isOn = false;
                }
                else
                {
                    other.SetIsOnWithoutNotify(false);
                }
            }
        }

        public void UnregisterToggle(Toggle toggle) => _toggles.Remove(toggle);

        public void RegisterToggle(Toggle toggle)
        {
            if (!_toggles.Contains(toggle))
            {
                _toggles.Add(toggle);
            }
        }

        public void EnsureValidState()
        {
            if (!allowSwitchOff && !AnyTogglesOn() && _toggles.Count != 0)
            {
                _toggles[0].isOn = true;
                NotifyToggleOn(_toggles[0]);
            }

            List<Toggle> active = ActiveToggles().ToList();
            if (active.Count > 1)
            {
                Toggle first = active[0];
                foreach (Toggle toggle in active.Skip(1))
                {
                    if (toggle != first)
                    {
                        toggle.isOn = false;
                    }
                }
            }
        }

        public bool AnyTogglesOn() => _toggles.Any(t => t.isOn);

        public IEnumerable<Toggle> ActiveToggles() => _toggles.Where(t => t.isOn);

        public void SetAllTogglesOff(bool sendCallback = true)
        {
            bool oldAllowSwitchOff = allowSwitchOff;
            allowSwitchOff = true;
            foreach (Toggle toggle in _toggles.ToArray())
            {
                if (sendCallback)
                {
                    toggle.isOn = false;
                }
                else
                {
                    toggle.SetIsOnWithoutNotify(false);
                }
            }

            allowSwitchOff = oldAllowSwitchOff;
        }
    }

    /// <summary>A value between minValue and maxValue (rounded when wholeNumbers); onValueChanged is raised only when the value changes.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;
        private float _value;
        private SliderEvent _onValueChanged = new SliderEvent();

        public RectTransform handleRect { get; set; }

        public float minValue
        {
            get => _minValue;
            set
            {
                if (_minValue != value)
                {
                    _minValue = value;
                    Set(_value, true);
                }
            }
        }

        public float maxValue
        {
            get => _maxValue;
            set
            {
                if (_maxValue != value)
                {
                    _maxValue = value;
                    Set(_value, true);
                }
            }
        }

        public bool wholeNumbers
        {
            get => _wholeNumbers;
            set
            {
                if (_wholeNumbers != value)
                {
                    _wholeNumbers = value;
                    Set(_value, true);
                }
            }
        }

        public virtual float value
        {
            get => _wholeNumbers ? Mathf.Round(_value) : _value;
            set => Set(value, true);
        }

        public SliderEvent onValueChanged
        {
            get => _onValueChanged;
            set => _onValueChanged = value;
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            return _wholeNumbers ? Mathf.Round(clamped) : clamped;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (_value == newValue)
            {
                return;
            }

            _value = newValue;
            if (sendCallback)
            {
                _onValueChanged.Invoke(newValue);
            }
        }
    }

    /// <summary>A scroll position between 0 and 1; onValueChanged is raised only when it changes.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;
        private ScrollEvent _onValueChanged = new ScrollEvent();

        public float value
        {
            get => _value;
            set
            {
                float newValue = Mathf.Clamp01(value);
                if (_value == newValue)
                {
                    return;
                }

                _value = newValue;
                _onValueChanged.Invoke(newValue);
            }
        }

        public ScrollEvent onValueChanged
        {
            get => _onValueChanged;
            set => _onValueChanged = value;
        }
    }
}
