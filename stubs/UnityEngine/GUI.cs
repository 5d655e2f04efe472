// Stand-in for Unity's immediate-mode GUI. There is no renderer here: what OnGUI draws in a frame
// is printed to the console whenever it differs from the frame before, so a run shows what a
// player would see.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Supplies the Rect and Color values, a fixed screen size and a GUI that records draw calls as
    /// text lines.
    /// </summary>
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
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

        public static Color white => new Color(1f, 1f, 1f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);

        /// <summary>
        /// Names the colour, as "green" or "rgb(0.50,0.50,0.50)", where Unity prints an RGBA tuple.
        /// </summary>
        public override string ToString()
        {
            if (r == 0f && g == 1f && b == 0f) return "green";
            if (r == 1f && g == 0f && b == 0f) return "red";
            if (r == 1f && g == 1f && b == 1f) return "white";
            return r == 1f && b < 0.1f ? "yellow" : $"rgb({r:F2},{g:F2},{b:F2})";
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, unlike Unity, which reports the real screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        private static List<string> s_frame = new List<string>();

        public static Color color { get; set; } = Color.white;

        /// <summary>What the last frame drew, one line an element: position, colour and text.</summary>
        public static IReadOnlyList<string> Drawn { get; private set; } = new List<string>();

        public static void Label(Rect position, string text) => s_frame.Add($"@{position.x:F0},{position.y:F0} {color} | {text}");

        public static void Box(Rect position, string text) => s_frame.Add($"@{position.x:F0},{position.y:F0} box {position.width:F0}x{position.height:F0} | {text}");

        internal static void BeginFrame() => s_frame = new List<string>();

        internal static void EndFrame()
        {
            bool changed = s_frame.Count != Drawn.Count;
            for (int i = 0; !changed && i < s_frame.Count; i++)
                changed = s_frame[i] != Drawn[i];
            Drawn = s_frame;
            if (changed)
                Console.WriteLine("[screen]" + (s_frame.Count == 0 ? " (nothing)" : Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", s_frame)));
        }
    }
}
