// Stand-in for the Unity engine (UnityEngine): a plain replacement, not the engine's code, for its value types,
// input and console, with only the members the plugin and the host's part in example/ call. No physics runs,
// so a curve only holds its keys.
using System;
using System.Linq;

namespace UnityEngine
{
    #region Values
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public enum WrapMode
    {
        ClampForever
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys { get; }
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
    }
    #endregion Values

    #region Input and console
    public enum KeyCode
    {
        B,
        Comma,
        Period
    }

    /// <summary>
    /// Each key of a frame that the host's part runs is held in it and went down in it.
    /// </summary>
    public static class Input
    {
        internal static KeyCode[] pressed = new KeyCode[0];

        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
    #endregion Input and console
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On
    }
}
