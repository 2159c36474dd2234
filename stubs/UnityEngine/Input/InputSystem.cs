// Stand-in for UnityEngine.InputSystem (Keyboard, Mouse, Key, ButtonControl, KeyControl, Vector2Control): the host and tests set the state, edges follow at Driver.PreFrame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's Key enum has many more members; only these ten have controls here, so the indexer
    /// throws KeyNotFoundException for any other value.
    /// </summary>
    public enum Key { None, Space, Enter, Tab, Escape, Backspace, LeftArrow, RightArrow, UpArrow, DownArrow }

    public class ButtonControl
    {
        bool held, last;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool down) => held = down;

        internal void Step()
        {
            isPressed = held;
            wasPressedThisFrame = held && !last;
            wasReleasedThisFrame = !held && last;
            last = held;
        }

        internal void Clear() { held = last = isPressed = wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        Vector2 value;
        public Vector2 ReadValue() => value;
        internal void Set(Vector2 v) => value = v;
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null here, unlike Unity, where Keyboard.current is null while no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key))) keys[k] = new KeyControl();
            Driver.PreFrame += () => { foreach (var k in keys.Values) k.Step(); };
            Driver.OnReset += () => { foreach (var k in keys.Values) k.Clear(); };
        }

        public KeyControl this[Key key] => keys[key];
        public KeyControl tabKey => keys[Key.Tab];

        public void Set(Key key, bool down) => keys[key].Set(down);
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        Mouse()
        {
            Driver.PreFrame += () => { leftButton.Step(); rightButton.Step(); };
            Driver.OnReset += () => { leftButton.Clear(); rightButton.Clear(); position.Set(Vector2.zero); };
        }

        public void SetPosition(Vector2 screen) => position.Set(screen);
        public void SetButton(int button, bool down) => (button == 0 ? leftButton : rightButton).Set(down);
    }
}
