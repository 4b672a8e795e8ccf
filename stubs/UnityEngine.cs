// Stand-in for the game engine (UnityEngine): only the types and members the mod and the
// stand-in game use. Nothing is drawn; the example host sets the time, the mouse and the game folder.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0f, 0f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t) =>
            new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public static class Application
    {
        /// <summary>The game folder; the host sets it at start.</summary>
        public static string streamingAssetsPath = Environment.CurrentDirectory;
    }

    public static class Time
    {
        /// <summary>Seconds of the last frame; the host sets it every frame.</summary>
        public static float unscaledDeltaTime;
    }

    public static class Input
    {
        /// <summary>The mouse on screen; the host moves it.</summary>
        public static Vector2 mousePosition = new(-1000f, -1000f);
    }
}
