// Stand-in for Unity's Input System: a mouse and a keyboard whose state the host sets. Positions
// have their origin at the bottom left of the screen; "pressed this frame" comes from the state the
// previous frame had.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool _antes;
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Frame()
        {
            wasPressedThisFrame = isPressed && !_antes;
            _antes = isPressed;
        }
    }

    public class Vector2Control
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    using Controls;

    public class Mouse
    {
        public static Mouse current { get; set; } = new();
        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();

        internal void Frame()
        {
            leftButton.Frame();
            rightButton.Frame();
        }
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new();
        public ButtonControl escapeKey { get; } = new();
        internal void Frame() => escapeKey.Frame();
    }
}
