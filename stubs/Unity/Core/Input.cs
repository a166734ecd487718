// Stand-in for UnityEngine.Input: keys set by the host, read once per frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressOnce = new HashSet<KeyCode>();
        static HashSet<KeyCode> current = new HashSet<KeyCode>();
        static HashSet<KeyCode> previous = new HashSet<KeyCode>();

        // host control: the key is down during the next frame only (GetKeyDown there).
        public static void Press(KeyCode key)
        {
            pressOnce.Add(key);
        }

        // host control: the key stays down from the next frame until released with Hold(key, false).
        public static void Hold(KeyCode key, bool down)
        {
            if (down)
                held.Add(key);
            else
                held.Remove(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return current.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return current.Contains(key) && !previous.Contains(key);
        }

        internal static void BeginFrame()
        {
            previous = current;
            current = new HashSet<KeyCode>(held);
            current.UnionWith(pressOnce);
            pressOnce.Clear();
        }

        internal static void Reset()
        {
            held.Clear();
            pressOnce.Clear();
            current.Clear();
            previous.Clear();
        }
    }
}
