// Stand-in for Unity's Input System package: Keyboard and Mouse whose buttons the host presses
// and releases. wasPressedThisFrame and wasReleasedThisFrame hold for one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressed, pressedThisFrame, releasedThisFrame;
        public string name { get; internal set; }
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedThisFrame;
        public bool wasReleasedThisFrame => releasedThisFrame;
    }

    public sealed class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public sealed class Keyboard
    {
        /// <summary>
        /// Never null here; in Unity, Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();
        private readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        public KeyControl this[string name] => Key(name);

        private KeyControl Key(string name)
        {
            if (!keys.TryGetValue(name, out var key)) keys[name] = key = new KeyControl { name = name };
            return key;
        }

        public KeyControl aKey => Key("a");
        public KeyControl cKey => Key("c");
        public KeyControl dKey => Key("d");
        public KeyControl fKey => Key("f");
        public KeyControl qKey => Key("q");
        public KeyControl sKey => Key("s");
        public KeyControl spaceKey => Key("space");
        public KeyControl enterKey => Key("enter");
        public KeyControl numpadEnterKey => Key("numpadEnter");
        public KeyControl tabKey => Key("tab");
        public KeyControl upArrowKey => Key("up");
        public KeyControl downArrowKey => Key("down");
        public KeyControl leftArrowKey => Key("left");
        public KeyControl rightArrowKey => Key("right");
        public KeyControl pageUpKey => Key("pageUp");
        public KeyControl pageDownKey => Key("pageDown");
        public KeyControl shiftKey => Key("shift");
        internal IEnumerable<KeyControl> All => keys.Values;
    }

    public sealed class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { name = "left" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "right" };
        /// <summary>
        /// A plain Vector2 set by the host, whereas Unity's Mouse.position is a control that is
        /// read with ReadValue().
        /// </summary>
        public Vector2 position { get; internal set; }
    }

}

namespace UnityEngine.InputSystem.LowLevel
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>The host's side of the input devices: what it presses now takes effect in the next frame.</summary>
    public static class InputState
    {
        private static readonly List<(ButtonControl control, bool down)> queued = new List<(ButtonControl, bool)>();

        public static void Queue(ButtonControl control, bool down)
        {
            lock (queued) queued.Add((control, down));
        }

        internal static void BeginFrame()
        {
            lock (queued)
            {
                // One change per control per frame, so a press and its release land in two frames.
                var changed = new HashSet<ButtonControl>();
                foreach (var (control, down) in queued.ToArray())
                {
                    if (!changed.Add(control)) continue;
                    queued.Remove((control, down));
                    if (control.pressed == down) continue;
                    control.pressed = down;
                    control.pressedThisFrame = down;
                    control.releasedThisFrame = !down;
                }
            }
        }

        internal static void EndFrame()
        {
            foreach (var key in Keyboard.current.All) key.pressedThisFrame = key.releasedThisFrame = false;
            foreach (var button in new[] { Mouse.current.leftButton, Mouse.current.rightButton }) button.pressedThisFrame = button.releasedThisFrame = false;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : EventSystems.UIBehaviour
    {
        /// <summary>
        /// The body is empty: Unity's version assigns the default UI input actions to the module,
        /// but here nothing is assigned.
        /// </summary>
        public void AssignDefaultActions() { }
    }
}

