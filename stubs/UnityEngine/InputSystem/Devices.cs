// Stand-in for UnityEngine.InputSystem devices (Mouse, Keyboard, Joystick, Touchscreen) and the InputSystem class: a desktop with a mouse and a keyboard; a run sets their controls.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        private readonly List<InputControl> _controls = new List<InputControl>();

        public IReadOnlyList<InputControl> allControls => _controls;

        protected TControl AddControl<TControl>(TControl control) where TControl : InputControl
        {
            _controls.Add(control);
            if (control is Vector2Control vector)
            {
                _controls.Add(vector.x);
                _controls.Add(vector.y);
            }

            return control;
        }

        internal abstract void MakeCurrent();

        internal abstract void ClearCurrent();
    }

    public abstract class Pointer : InputDevice
    {
        protected Pointer()
        {
            position = AddControl(new Vector2Control("position"));
            delta = AddControl(new Vector2Control("delta", true));
            press = AddControl(new ButtonControl("press"));
        }

        public Vector2Control position { get; }

        /// <summary>The motion in the frame it was set in; zero in the other frames.</summary>
        public Vector2Control delta { get; }

        public ButtonControl press { get; }
    }

    public class Mouse : Pointer
    {
        public Mouse()
        {
            leftButton = AddControl(new ButtonControl("leftButton"));
            rightButton = AddControl(new ButtonControl("rightButton"));
            middleButton = AddControl(new ButtonControl("middleButton"));
            leftButton.Changed += () => press.SetPressed(leftButton.isPressed);
        }

        /// <summary>The desktop's mouse; null once removed with InputSystem.RemoveDevice.</summary>
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public ButtonControl middleButton { get; }

        /// <summary>Moves the cursor: the position control reads the new position.</summary>
        public void WarpCursorPosition(Vector2 position) => this.position.SetValue(position);

        internal override void MakeCurrent() => current = this;

        internal override void ClearCurrent()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Keyboard : InputDevice
    {
        private static readonly string[] _keyNames =
        {
            "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash", "backslash",
            "leftBracket", "rightBracket", "minus", "equals",
            "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z",
            "1", "2", "3", "4", "5", "6", "7", "8", "9", "0",
            "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl", "leftMeta", "rightMeta", "contextMenu",
            "escape", "leftArrow", "rightArrow", "upArrow", "downArrow", "backspace", "pageDown", "pageUp", "home", "end",
            "insert", "delete", "capsLock", "numLock", "printScreen", "scrollLock", "pause",
            "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12"
        };

        private readonly List<KeyControl> _keys = new List<KeyControl>();

        public Keyboard()
        {
            foreach (string keyName in _keyNames)
            {
                _keys.Add(AddControl(new KeyControl(keyName)));
            }

            ctrlKey = AddControl(new ButtonControl("ctrl"));
            KeyControl leftCtrl = _keys.Find(k => k.name == "leftCtrl");
            KeyControl rightCtrl = _keys.Find(k => k.name == "rightCtrl");
            leftCtrl.Changed += () => ctrlKey.SetPressed(leftCtrl.isPressed || rightCtrl.isPressed);
            rightCtrl.Changed += () => ctrlKey.SetPressed(leftCtrl.isPressed || rightCtrl.isPressed);
        }

        /// <summary>The desktop's keyboard; null once removed with InputSystem.RemoveDevice.</summary>
        public static Keyboard current { get; internal set; } = new Keyboard();

        /// <summary>Every key, each named as in Unity's layout ("space", "a", "leftCtrl", "f1" ...).</summary>
        public IReadOnlyList<KeyControl> allKeys => _keys;

        /// <summary>Pressed while leftCtrl or rightCtrl is pressed.</summary>
        public ButtonControl ctrlKey { get; }

        internal override void MakeCurrent() => current = this;

        internal override void ClearCurrent()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Joystick : InputDevice
    {
        public Joystick()
        {
            trigger = AddControl(new ButtonControl("trigger"));
            stick = AddControl(new Vector2Control("stick"));
        }

        /// <summary>Null: the desktop has no joystick until a run adds one with InputSystem.AddDevice.</summary>
        public static Joystick current { get; internal set; }

        /// <summary>Stand-in only (the project reads a joystick through allControls): its trigger button.</summary>
        public ButtonControl trigger { get; }

        /// <summary>Stand-in only (the project reads a joystick through allControls): its stick.</summary>
        public Vector2Control stick { get; }

        internal override void MakeCurrent() => current = this;

        internal override void ClearCurrent()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Touchscreen : Pointer
    {
        /// <summary>Null: the desktop has no touchscreen until a run adds one with InputSystem.AddDevice.</summary>
        public static Touchscreen current { get; internal set; }

        internal override void MakeCurrent() => current = this;

        internal override void ClearCurrent()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    public static class InputSystem
    {
        /// <summary>The frame that input belongs to: the running frame, or the next one when set between frames.</summary>
        internal static int InputFrame => EngineLoop.Phase == EngineLoop.IdlePhase ? Time.frameCount + 1 : Time.frameCount;

        /// <summary>Stand-in only: attaches a new device of the type, which becomes its type's current device.</summary>
        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.MakeCurrent();
            return device;
        }

        /// <summary>Stand-in only: detaches the device; its type's current device is then null.</summary>
        public static void RemoveDevice(InputDevice device) => device.ClearCurrent();

        /// <summary>A new run starts with a fresh mouse and keyboard and no joystick or touchscreen.</summary>
        internal static void Reset()
        {
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
            Joystick.current = null;
            Touchscreen.current = null;
        }
    }
}
