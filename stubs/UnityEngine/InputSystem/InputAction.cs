// Stand-in for UnityEngine.InputSystem actions (InputAction, its CallbackContext and phases, InputActionProperty, InputActionAsset): no bindings; a run drives an action with Press/Release.
using System;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    [Serializable]
    public sealed class InputAction
    {
        [SerializeField]
        private string m_Name = "";

        private bool _enabled;
        private InputActionPhase _phase = InputActionPhase.Waiting;
        private object _value;
        private int _pressedFrame = -1;
        private int _releasedFrame = -1;
        private int _performedFrame = -1;

        public InputAction()
        {
        }

        /// <summary>Stand-in only (the project's actions come from its scenes): an action with that name.</summary>
        public InputAction(string name)
        {
            m_Name = name ?? "";
        }

        public event Action<CallbackContext> started;

        public event Action<CallbackContext> performed;

        public event Action<CallbackContext> canceled;

        public string name => m_Name;

        public bool triggered => _enabled && _performedFrame == InputSystem.InputFrame;

        public void Enable()
        {
            if (_enabled)
            {
                return;
            }

            _enabled = true;
            _phase = InputActionPhase.Waiting;
        }

        public void Disable()
        {
            if (!_enabled)
            {
                return;
            }

            if (_phase == InputActionPhase.Started || _phase == InputActionPhase.Performed)
            {
                Cancel();
            }

            _enabled = false;
            _value = null;
        }

        public TValue ReadValue<TValue>() where TValue : struct => _enabled ? ConvertValue<TValue>(_value) : default;

        public bool WasPressedThisFrame() => _enabled && _pressedFrame == InputSystem.InputFrame;

        public bool WasReleasedThisFrame() => _enabled && _releasedFrame == InputSystem.InputFrame;

        /// <summary>
        /// Stand-in only: the action's control is actuated with the value (a button's 1f when none is given): a waiting action
        /// raises started, then performed; an action already in progress raises performed with the new value. Ignored while
        /// the action is disabled. WasPressedThisFrame and triggered hold in the frame it belongs to (the running frame, or the
        /// next one when called between frames).
        /// </summary>
        public void Press(object value = null)
        {
            if (!_enabled)
            {
                return;
            }

            _value = value ?? 1f;
            if (_phase != InputActionPhase.Started && _phase != InputActionPhase.Performed)
            {
                _pressedFrame = InputSystem.InputFrame;
                _phase = InputActionPhase.Started;
                started?.Invoke(new CallbackContext(_value));
            }

            _performedFrame = InputSystem.InputFrame;
            _phase = InputActionPhase.Performed;
            performed?.Invoke(new CallbackContext(_value));
        }

        /// <summary>
        /// Stand-in only: the action's control goes back to rest: an action in progress raises canceled (its value is then the
        /// default) and goes back to waiting; WasReleasedThisFrame holds in that frame. Ignored while disabled or waiting.
        /// </summary>
        public void Release()
        {
            if (_enabled && (_phase == InputActionPhase.Started || _phase == InputActionPhase.Performed))
            {
                Cancel();
            }
        }

        private void Cancel()
        {
            _value = null;
            _releasedFrame = InputSystem.InputFrame;
            _phase = InputActionPhase.Canceled;
            canceled?.Invoke(new CallbackContext(null));
            _phase = InputActionPhase.Waiting;
        }

        public override string ToString() => string.IsNullOrEmpty(m_Name) ? "<Unnamed>" : m_Name;

        internal static TValue ConvertValue<TValue>(object value) where TValue : struct
        {
            switch (value)
            {
                case null:
                    return default;
                case TValue typed:
                    return typed;
                case IConvertible _ when typeof(TValue).IsPrimitive:
                    return (TValue)Convert.ChangeType(value, typeof(TValue));
                default:
                    throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from an action whose value is a '{value.GetType().Name}'");
            }
        }

        public struct CallbackContext
        {
            private readonly object _value;

            internal CallbackContext(object value)
            {
                _value = value;
            }

            public TValue ReadValue<TValue>() where TValue : struct => ConvertValue<TValue>(_value);
        }
    }

    [Serializable]
    public struct InputActionProperty
    {
        [SerializeField]
        private InputAction m_Action;

        /// <summary>Stand-in only (the project's properties come from its scenes): a property that holds the action.</summary>
        public InputActionProperty(InputAction action)
        {
            m_Action = action;
        }

        /// <summary>
        /// The action. As after Unity's scene loading, a property that was given none holds an empty action of its own
        /// (made on first read, in the field that holds the property).
        /// </summary>
        public InputAction action => m_Action ??= new InputAction();
    }

    public class InputActionAsset : ScriptableObject
    {
    }
}
