/*
 * Stand-in for the host game: the few engine types the mod touches (rectangles, vectors, maths,
 * colours, GUI tint and textures kept as plain pixel arrays). Nothing is drawn.
 */
using System;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public static int Abs(int v) => Math.Abs(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public static class GUI
    {
        public static Color color = Color.white;
    }

    public enum TextureFormat { ARGB32 }

    public class Texture2D
    {
        public readonly int width, height;
        private readonly Color[] pixels;
        public bool applied;

        /// <summary>
        /// The format and mipChain arguments are ignored here; Unity uses them to set the pixel
        /// format and whether mip levels are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Here Apply only sets applied, a flag Unity's Texture2D lacks, while Unity's Apply
        /// uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() => applied = true;
    }
}
