// Stand-in for UnityEngine.InputSystem (Unity Input System package): keyboard and mouse devices whose queued state events apply at the next frame, with per-frame press/release edges.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // Only the keys the game names; the values are this stand-in's own.
    public enum Key { None, Space, Enter, Escape, A, C, D, E, F, G, J, Q, R, S, T, V, W, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, LeftShift, LeftCtrl }

    public class InputDevice
    {
        public string name { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public virtual void MakeCurrent() { }
        internal virtual void BeginFrame() { }
        internal virtual void Apply(object state) { }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputSystem.kb;
        readonly ButtonControl[] keys = new ButtonControl[Enum.GetValues(typeof(Key)).Length];
        public Keyboard() { for (int i = 0; i < keys.Length; i++) keys[i] = new ButtonControl(); }
        public ButtonControl this[Key k] => keys[(int)k];
        public ButtonControl anyKey { get; } = new ButtonControl();
        public ButtonControl spaceKey => this[Key.Space];
        public ButtonControl enterKey => this[Key.Enter];
        public ButtonControl escapeKey => this[Key.Escape];
        public ButtonControl aKey => this[Key.A];
        public ButtonControl cKey => this[Key.C];
        public ButtonControl dKey => this[Key.D];
        public ButtonControl eKey => this[Key.E];
        public ButtonControl fKey => this[Key.F];
        public ButtonControl gKey => this[Key.G];
        public ButtonControl jKey => this[Key.J];
        public ButtonControl qKey => this[Key.Q];
        public ButtonControl rKey => this[Key.R];
        public ButtonControl sKey => this[Key.S];
        public ButtonControl tKey => this[Key.T];
        public ButtonControl vKey => this[Key.V];
        public ButtonControl wKey => this[Key.W];
        public ButtonControl digit1Key => this[Key.Digit1];
        public ButtonControl digit2Key => this[Key.Digit2];
        public ButtonControl digit3Key => this[Key.Digit3];
        public ButtonControl digit4Key => this[Key.Digit4];
        public ButtonControl digit5Key => this[Key.Digit5];
        public ButtonControl digit6Key => this[Key.Digit6];
        public ButtonControl leftShiftKey => this[Key.LeftShift];
        public ButtonControl leftCtrlKey => this[Key.LeftCtrl];
        public override void MakeCurrent() => InputSystem.kb = this;

        internal override void BeginFrame() { foreach (var k in keys) k.BeginFrame(); anyKey.BeginFrame(); }
        internal override void Apply(object state)
        {
            if (!(state is KeyboardState s)) return;
            bool any = false;
            for (int i = 1; i < keys.Length; i++) { keys[i].value = s.Has((Key)i); any |= keys[i].value; }
            anyKey.value = any;
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current => InputSystem.mouse;
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public override void MakeCurrent() => InputSystem.mouse = this;

        // delta and scroll are per-frame amounts: they go back to zero unless this frame's events add to them.
        internal override void BeginFrame() { leftButton.BeginFrame(); rightButton.BeginFrame(); delta.value = scroll.value = Vector2.zero; }
        internal override void Apply(object state)
        {
            if (!(state is MouseState s)) return;
            leftButton.value = (s.buttons & (1 << (int)MouseButton.Left)) != 0;
            rightButton.value = (s.buttons & (1 << (int)MouseButton.Right)) != 0;
            delta.value += s.delta;
            scroll.value += s.scroll;
        }
    }

    public class InputSettings
    {
        /// <summary>
        /// This enum has two members, while Unity's also has ResetAndDisableAllDevices. Nothing in
        /// this stub reads backgroundBehavior, whereas Unity uses it to decide which devices to
        /// reset or disable when the application loses focus.
        /// </summary>
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> all = new List<InputDevice>();
        static readonly List<(InputDevice dev, object state)> queue = new List<(InputDevice, object)>();
        internal static Keyboard kb;
        internal static Mouse mouse;

        // The host's own devices: with no window they never receive anything.
        static InputSystem()
        {
            AddDevice<Keyboard>("Keyboard").MakeCurrent();
            AddDevice<Mouse>("Mouse").MakeCurrent();
            Engine.BeforeUpdate += Update;
        }

        public static InputSettings settings { get; } = new InputSettings();
        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(all.ToArray());

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var d = new T { name = name ?? typeof(T).Name };
            all.Add(d);
            return d;
        }

        public static void DisableDevice(InputDevice device)
        {
            device.enabled = false;
            device.Apply(device is Mouse ? (object)new MouseState() : new KeyboardState());
        }

        /// <summary>
        /// Unity's QueueStateEvent is one generic method with an optional time argument. This stub
        /// takes only these two state types and keeps no timestamp.
        /// </summary>
        public static void QueueStateEvent(InputDevice device, KeyboardState state) { lock (queue) queue.Add((device, state)); }
        public static void QueueStateEvent(InputDevice device, MouseState state) { lock (queue) queue.Add((device, state)); }

        // Runs once per frame before Update: last frame's values become "previous", then queued events apply in order.
        static void Update()
        {
            foreach (var d in all) d.BeginFrame();
            (InputDevice dev, object state)[] events;
            lock (queue) { events = queue.ToArray(); queue.Clear(); }
            foreach (var e in events) if (e.dev.enabled) e.dev.Apply(e.state);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        /// <summary>
        /// A button here is a plain bool, unlike Unity, where ButtonControl reads a float and
        /// counts as pressed once it passes its press point.
        /// </summary>
        internal bool value, previous;
        internal void BeginFrame() => previous = value;
        public bool isPressed => value;
        public bool wasPressedThisFrame => value && !previous;
        public bool wasReleasedThisFrame => !value && previous;
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum MouseButton { Left, Right, Middle }

    public struct KeyboardState
    {
        ulong bits;
        public KeyboardState(params Key[] pressed) { bits = 0; foreach (var k in pressed) bits |= 1UL << (int)k; }
        internal bool Has(Key k) => (bits & (1UL << (int)k)) != 0;
    }

    public struct MouseState
    {
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Unlike Unity's ReadOnlyArray, this one has no indexer and cannot be walked with foreach, so
    /// only Count and ToArray reach the items.
    /// </summary>
    public struct ReadOnlyArray<T>
    {
        readonly T[] items;
        internal ReadOnlyArray(T[] items) { this.items = items; }
        public int Count => items?.Length ?? 0;
        public T[] ToArray() => items == null ? new T[0] : (T[])items.Clone();
    }
}

namespace UnityEngine.InputSystem.UI
{
    // UIKit adds it next to the EventSystem; with no window there is no pointer to route.
    public class InputSystemUIInputModule : MonoBehaviour { }
}
