/*
 * Stand-in for Unity's value types and math helpers (Vector2, Vector3, Quaternion, Color, Rect,
 * Mathf, Random): plain C# with Unity's names and the members the callers use.
 */
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    /// <summary>
    /// In this stub a Vector2 prints three components, the last always 0.00, while Unity's Vector2
    /// prints only x and y.
    /// </summary>
    public override string ToString() => ((Vector3)this).ToString();
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 up => new(0f, 1f, 0f);
    public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    public void Normalize()
    {
        float m = magnitude;
        this = m > 1e-5f ? this * (1f / m) : zero;
    }

    public override string ToString()
        => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    /// <summary>
    /// In this stub Quaternion has no components, so identity is an empty value and any rotation is
    /// lost; Unity's identity is (0, 0, 0, 1).
    /// </summary>
    public static Quaternion identity => new();
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1f, 1f, 1f);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
}

public static class Mathf
{
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Abs(float f) => Math.Abs(f);
    public static float Exp(float f) => (float)Math.Exp(f);
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
}

public static class Random
{
    private static readonly System.Random rng = new();

    public static Vector3 insideUnitSphere
    {
        get
        {
            Vector3 v;
            do v = new Vector3(Next(), Next(), Next());
            while (v.magnitude > 1f);
            return v;
        }
    }

    private static float Next() => (float)(rng.NextDouble() * 2 - 1);
}
