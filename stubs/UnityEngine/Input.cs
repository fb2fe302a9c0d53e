// Stand-in for UnityEngine.InputSystem's keyboard: keys set down or up by the host, read once a frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        bool previous;
        /// <summary>Whether the key is physically down; the next frame reports the change.</summary>
        public bool Down;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        internal void Advance() { isPressed = Down; wasPressedThisFrame = Down && !previous; wasReleasedThisFrame = !Down && previous; previous = Down; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();
        public readonly KeyControl eKey = new(), f4Key = new(), escapeKey = new(), spaceKey = new();
        public KeyControl this[string name] => name switch { "e" => eKey, "f4" => f4Key, "escape" => escapeKey, "space" => spaceKey, _ => null };
        internal void Advance() { foreach (var key in new[] { eKey, f4Key, escapeKey, spaceKey }) key.Advance(); }
    }
}
