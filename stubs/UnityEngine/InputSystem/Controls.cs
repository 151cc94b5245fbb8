// Stand-in for UnityEngine.InputSystem controls (InputControl, AxisControl, ButtonControl, KeyControl, Vector2Control): each holds the state a run sets.
using System;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(string name)
        {
            this.name = name;
        }

        /// <summary>Stand-in only (not read by the project): the control's name in its device ("leftButton", "space" ...).</summary>
        public string name { get; }

        /// <summary>How far the control is actuated (0 at rest).</summary>
        public abstract float magnitude { get; }

        public override string ToString() => name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name) : base(name)
        {
        }

        public TValue value => ReadValue();

        public abstract TValue ReadValue();

        /// <summary>Stand-in only: sets the control's state, as the device would report it.</summary>
        public abstract void SetValue(TValue value);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private readonly bool _perFrame;
        private float _value;
        private int _frame = -1;

        internal AxisControl(string name) : this(name, false)
        {
        }

        /// <param name="perFrame">The value holds only in the frame it was set in (a delta), as a mouse delta does.</param>
        internal AxisControl(string name, bool perFrame) : base(name)
        {
            _perFrame = perFrame;
        }

        public override float magnitude => Math.Abs(ReadValue());

        public override float ReadValue() => !_perFrame || _frame == InputSystem.InputFrame ? _value : 0f;

        public override void SetValue(float value)
        {
            _value = value;
            _frame = InputSystem.InputFrame;
        }
    }

    public class ButtonControl : AxisControl
    {
        private const float PressPoint = 0.5f;

        private int _pressedFrame = -1;
        private int _releasedFrame = -1;

        internal ButtonControl(string name) : base(name)
        {
        }

        public bool isPressed => ReadValue() >= PressPoint;

        public bool wasPressedThisFrame => _pressedFrame == InputSystem.InputFrame;

        public bool wasReleasedThisFrame => _releasedFrame == InputSystem.InputFrame;

        internal event Action Changed;

        public override void SetValue(float value)
        {
            bool wasPressed = isPressed;
            base.SetValue(value);
            if (isPressed != wasPressed)
            {
                if (isPressed)
                {
                    _pressedFrame = InputSystem.InputFrame;
                }
                else
                {
                    _releasedFrame = InputSystem.InputFrame;
                }

                Changed?.Invoke();
            }
        }

        /// <summary>Stand-in only: presses (1) or releases (0) the button; wasPressedThisFrame/wasReleasedThisFrame hold in the frame it changed.</summary>
        public void SetPressed(bool pressed) => SetValue(pressed ? 1f : 0f);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name) : base(name)
        {
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string name) : this(name, false)
        {
        }

        internal Vector2Control(string name, bool perFrame) : base(name)
        {
            x = new AxisControl("x", perFrame);
            y = new AxisControl("y", perFrame);
        }

        public AxisControl x { get; }

        public AxisControl y { get; }

        public override float magnitude => ReadValue().magnitude;

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());

        public override void SetValue(Vector2 value)
        {
            x.SetValue(value.x);
            y.SetValue(value.y);
        }
    }
}
