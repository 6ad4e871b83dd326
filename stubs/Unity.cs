// Stand-in for Unity's API (UnityEngine): only what the mod uses, plus a clock and keyboard that
// the host's part drives. Not Unity: no engine, no rendering.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    /// <summary>Unity's key numbers, since the settings file stores them.</summary>
    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }

    /// <summary>
    /// Keyboard of the stand-in: Hold/Release a key, or Press it to have it go down in the next
    /// frame (GameManager.UpdateTick starts a frame).
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();

        public static bool GetKey(KeyCode key) => held.Contains(key) || GetKeyDown(key);

        public static bool GetKeyDown(KeyCode key) => downFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

        public static void Hold(KeyCode key) => held.Add(key);

        public static void Release(KeyCode key) => held.Remove(key);

        public static void Press(KeyCode key) => downFrame[key] = Time.frameCount + 1;

        public static void ReleaseAll()
        {
            held.Clear();
            downFrame.Clear();
        }
    }

    /// <summary>A clock that the host's part advances, so timings behave the same on every run.</summary>
    public static class Time
    {
        private static float now;

        public static float unscaledTime => now;
        public static float realtimeSinceStartup => now;
        public static int frameCount { get; private set; }

        public static void Advance(float seconds) => now += seconds;

        public static void NextFrame() => frameCount++;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static int FloorToInt(float f) => (int)System.Math.Floor(f);
    }
}
