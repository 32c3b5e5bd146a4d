// Stand-in for the Unity engine's maths types (UnityEngine): the members the plug-in calls, with
// the real formulas. The engine can't run here.
using System;

namespace UnityEngine
{
  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 one => new Vector3(1, 1, 1);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public static Vector3 right => new Vector3(1, 0, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public float sqrMagnitude => Dot(this, this);
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
  }

  public record struct Vector3Int(int x, int y, int z)
  {
    public static Vector3Int RoundToInt(Vector3 v) => new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));
  }

  public struct Vector4
  {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  }

  public struct Quaternion
  {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0, 0, 0, 1);

    static Quaternion Axe(Vector3 axe, float degres)
    {
      float a = degres * Mathf.Deg2Rad / 2f, s = (float)Math.Sin(a);
      return new Quaternion(axe.x * s, axe.y * s, axe.z * s, (float)Math.Cos(a));
    }

    // Unity's order: around z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => Axe(Vector3.up, y) * Axe(Vector3.right, x) * Axe(Vector3.forward, z);

    public static Quaternion FromToRotation(Vector3 de, Vector3 vers)
    {
      Vector3 a = de.normalized, b = vers.normalized, c = Vector3.Cross(a, b);
      float d = Vector3.Dot(a, b);
      if (d < -0.999999f)
      {
        Vector3 autre = Vector3.Cross(a, Vector3.right).sqrMagnitude > 1e-6f ? Vector3.Cross(a, Vector3.right) : Vector3.Cross(a, Vector3.up);
        return Axe(autre.normalized, 180f);
      }
      Quaternion q = new Quaternion(c.x, c.y, c.z, 1f + d);
      float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
      return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
    }

    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
      a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
      a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
      a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
      Vector3 u = new Vector3(q.x, q.y, q.z), t = 2f * Vector3.Cross(u, v);
      return v + q.w * t + Vector3.Cross(u, t);
    }
  }

  public static class Mathf
  {
    public const float Deg2Rad = (float)(Math.PI / 180.0);
    public static float Tan(float f) => (float)Math.Tan(f);
    /// <summary>
    /// Math.Min and Math.Max give NaN when either argument is NaN, unlike Unity's Mathf.Min and
    /// Mathf.Max, which compare with &lt; or &gt; and so return b when a is NaN.
    /// </summary>
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    /// <summary>
    /// Math.Clamp throws an ArgumentException when min is greater than max, which Unity's
    /// Mathf.Clamp never does: it just tests the lower bound, then the upper.
    /// </summary>
    public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
    public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Exp(float f) => (float)Math.Exp(f);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
  }

  public struct Bounds
  {
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 min => center - size / 2f;
    public Vector3 max => center + size / 2f;

    public void Encapsulate(Vector3 p)
    {
      Vector3 a = min, b = max;
      a = new Vector3(Math.Min(a.x, p.x), Math.Min(a.y, p.y), Math.Min(a.z, p.z));
      b = new Vector3(Math.Max(b.x, p.x), Math.Max(b.y, p.y), Math.Max(b.z, p.z));
      center = (a + b) / 2f;
      size = b - a;
    }
  }

  public struct Rect
  {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  }

  public struct Color
  {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    public static Color operator /(Color c, float d) => new Color(c.r / d, c.g / d, c.b / d, c.a / d);
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c)
    {
      byte o(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
      return new Color32(o(c.r), o(c.g), o(c.b), o(c.a));
    }

    public static void RGBToHSV(Color c, out float h, out float s, out float v)
    {
      float max = Math.Max(c.r, Math.Max(c.g, c.b)), d = max - Math.Min(c.r, Math.Min(c.g, c.b));
      v = max;
      s = max > 0f ? d / max : 0f;
      if (d <= 0f) { h = 0f; return; }
      h = max == c.r ? (c.g - c.b) / d : max == c.g ? 2f + (c.b - c.r) / d : 4f + (c.r - c.g) / d;
      h = (h / 6f + 1f) % 1f;
    }

    public static Color HSVToRGB(float h, float s, float v)
    {
      float f = h * 6f % 6f;
      float k(float n) { float m = (n + f) % 6f; return v - v * s * Math.Max(0f, Math.Min(m, Math.Min(4f - m, 1f))); }
      return new Color(k(5f), k(3f), k(1f));
    }
  }

  public record struct Color32(byte r, byte g, byte b, byte a);
}
