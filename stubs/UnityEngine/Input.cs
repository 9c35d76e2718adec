// Stand-in for UnityEngine's KeyCode and legacy Input: keys are pressed/released by the driver, the per-frame down set reset by NextFrame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// Unity's Input has no Press, Release or NextFrame. Here the driver feeds keys, and a key
        /// counts as down from its first Press until NextFrame.
        /// </summary>
        public static void Press(KeyCode key) { if (key != KeyCode.None && held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        public static void NextFrame() => down.Clear();
    }
}
