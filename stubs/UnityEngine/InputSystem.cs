// A stand-in for Unity's Input System, written for this project: the mouse and keyboard controls Bridge reads.
// A host sets them between frames; what happened this frame is cleared when the frame ends.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        /// <summary>Stand-in only: the button goes down or up in this frame.</summary>
        public void Set(bool pressed)
        {
            if (pressed == isPressed) return;
            isPressed = pressed;
            if (pressed) wasPressedThisFrame = true;
            else wasReleasedThisFrame = true;
        }

        internal void EndFrame() { wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    /// <summary>A value summed over the frame, such as a mouse delta or scroll.</summary>
    public sealed class Vector2Control
    {
        Vector2 value;

        public Vector2 ReadValue() => value;

        /// <summary>Stand-in only: adds to this frame's value.</summary>
        public void Add(Vector2 amount) { value += amount; }

        internal void EndFrame() { value = Vector2.zero; }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        /// <summary>Null while there is no mouse.</summary>
        public static Mouse current { get; set; }

        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();

        internal void EndFrame()
        {
            delta.EndFrame();
            scroll.EndFrame();
            leftButton.EndFrame();
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }

        public ButtonControl escapeKey { get; } = new ButtonControl();
        public ButtonControl qKey { get; } = new ButtonControl();
        public ButtonControl eKey { get; } = new ButtonControl();

        internal void EndFrame()
        {
            escapeKey.EndFrame();
            qKey.EndFrame();
            eKey.EndFrame();
        }
    }
}
