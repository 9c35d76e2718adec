// Stand-in for UnityEngine's math value types (no engine here): Vector2/3, Quaternion, Mathf, Color, Rect, Bounds, Ray, as Unity defines them.
using System;
using System.Linq;
using M = System.MathF;
namespace UnityEngine;
[Serializable] public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0); public static Vector2 one => new(1, 1);
    public static Vector2 Scale(Vector2 a, Vector2 b) => Vector3.Scale(a, b);
    public static Vector2 operator +(Vector2 a, Vector2 b) => (Vector3)a + (Vector3)b;
    public static Vector2 operator -(Vector2 a, Vector2 b) => (Vector3)a - (Vector3)b;
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y); public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    public override bool Equals(object o) => o is Vector2 v && (x, y).Equals((v.x, v.y));
    public override int GetHashCode() => (x, y).GetHashCode(); public override string ToString() => Mathf.F("F2", x, y);
}
[Serializable] public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) : this(x, y, 0) { }
    public static Vector3 zero => new(0, 0, 0); public static Vector3 one => new(1, 1, 1); public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0); public static Vector3 forward => new(0, 0, 1);
    public static Vector3 right => new(1, 0, 0); public static Vector3 left => new(-1, 0, 0);
    public float sqrMagnitude => x * x + y * y + z * z; public float magnitude => M.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } } public void Normalize() => this = normalized;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
    public static Vector3 MoveTowards(Vector3 a, Vector3 b, float d) { var v = b - a; float q = v.sqrMagnitude; return q == 0 || (d >= 0 && q <= d * d) ? b : a + v / M.Sqrt(q) * d; }
    public static Vector3 ClampMagnitude(Vector3 v, float m) => v.sqrMagnitude > m * m ? v.normalized * m : v;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Angle(Vector3 a, Vector3 b) { float d = M.Sqrt(a.sqrMagnitude * b.sqrMagnitude); return d < 1e-15f ? 0 : M.Acos(Mathf.Clamp(Dot(a, b) / d, -1, 1)) * Mathf.Rad2Deg; }
    public static Vector3 Min(Vector3 a, Vector3 b) => new(M.Min(a.x, b.x), M.Min(a.y, b.y), M.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(M.Max(a.x, b.x), M.Max(a.y, b.y), M.Max(a.z, b.z));
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d); public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && (x, y, z).Equals((v.x, v.y, v.z));
    public override int GetHashCode() => (x, y, z).GetHashCode(); public override string ToString() => Mathf.F("F2", x, y, z);
}
[Serializable] public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion operator *(Quaternion l, Quaternion r) => new(l.w * r.x + l.x * r.w + l.y * r.z - l.z * r.y, l.w * r.y + l.y * r.w + l.z * r.x - l.x * r.z, l.w * r.z + l.z * r.w + l.x * r.y - l.y * r.x, l.w * r.w - l.x * r.x - l.y * r.y - l.z * r.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) { Vector3 u = new(q.x, q.y, q.z), t = 2f * Vector3.Cross(u, v); return v + q.w * t + Vector3.Cross(u, t); }
    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion AngleAxis(float angle, Vector3 axis) { float m = axis.magnitude, h = angle * Mathf.Deg2Rad / 2, s = M.Sin(h) / m; return m < 1e-6f ? identity : new(axis.x * s, axis.y * s, axis.z * s, M.Cos(h)); }
    public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        Vector3 f = forward.normalized, r = Vector3.Cross(up, f); var q = FromToRotation(Vector3.forward, f);
        // A zero forward gives identity here with no message, while Unity also logs that the look
        // rotation viewing vector is zero.
        if (f == Vector3.zero || r.magnitude < 1e-5f) return q;
        Vector3 a = q * Vector3.up, b = Vector3.Cross(f, r.normalized);
        return AngleAxis(M.Atan2(Vector3.Dot(Vector3.Cross(a, b), f), Vector3.Dot(a, b)) * Mathf.Rad2Deg, f) * q;
    }
    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        Vector3 a = from.normalized, b = to.normalized, c = Vector3.Cross(a, b); float d = Vector3.Dot(a, b);
        if (d >= 0.999999f) return identity;
        if (d > -0.999999f) return new Quaternion(c.x, c.y, c.z, 1 + d).normalized;
        c = Vector3.Cross(Vector3.right, a); return AngleAxis(180, c.sqrMagnitude < 1e-6f ? Vector3.Cross(Vector3.up, a) : c);
    }
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static float Angle(Quaternion a, Quaternion b) { float d = M.Min(M.Abs(Dot(a, b)), 1); return d > 0.999999f ? 0 : M.Acos(d) * 2 * Mathf.Rad2Deg; }
    public static Quaternion RotateTowards(Quaternion a, Quaternion b, float maxDeg) { float g = Angle(a, b); return g == 0 ? b : SlerpUnclamped(a, b, M.Min(1, maxDeg / g)); }
    public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t) { var d = Inverse(a) * b; Vector3 v = new(d.x, d.y, d.z); if (d.w < 0) v = -v; return a * AngleAxis(2 * M.Atan2(v.magnitude, M.Abs(d.w)) * Mathf.Rad2Deg * t, v); }
    public Quaternion normalized { get { float m = M.Sqrt(Dot(this, this)); return m < Mathf.Epsilon ? identity : new(x / m, y / m, z / m, w / m); } }
    public override bool Equals(object o) => o is Quaternion q && (x, y, z, w).Equals((q.x, q.y, q.z, q.w));
    public override int GetHashCode() => (x, y, z, w).GetHashCode(); public override string ToString() => Mathf.F("F5", x, y, z, w);
}
public static class Mathf
{
    public const float PI = M.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI, Epsilon = float.Epsilon;
    internal static string F(string s, params float[] v) => "(" + string.Join(", ", v.Select(f => f.ToString(s, System.Globalization.CultureInfo.InvariantCulture))) + ")";
    public static float Abs(float f) => M.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b; public static float Max(float a, float b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b; public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(params float[] v) => v.Length > 0 ? v.Max() : 0;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0;
    public static float MoveTowards(float c, float t, float d) => Abs(t - c) <= d ? t : c + Sign(t - c) * d;
    public static bool Approximately(float a, float b) => Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), Epsilon * 8);
    public static float Sqrt(float f) => M.Sqrt(f); public static float Pow(float f, float p) => M.Pow(f, p); public static float Exp(float p) => M.Exp(p);
    public static float Sin(float f) => M.Sin(f); public static float Cos(float f) => M.Cos(f);
    public static float Atan2(float y, float x) => M.Atan2(y, x); public static float Sign(float f) => f >= 0 ? 1 : -1;
    public static int FloorToInt(float f) => (int)M.Floor(f); public static int CeilToInt(float f) => (int)M.Ceiling(f);
}
[Serializable] public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1); public static Color black => new(0, 0, 0); public static Color clear => new(0, 0, 0, 0);
    public static Color gray => new(.5f, .5f, .5f); public static Color red => new(1, 0, 0);
    public static Color blue => new(0, 0, 1); public static Color yellow => new(1, 0.92156863f, 0.015686275f);
    public static Color Lerp(Color x, Color y, float t) => x + (y - x) * Mathf.Clamp01(t);
    public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static Color operator -(Color x, Color y) => new(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
    public static Color operator *(Color x, float d) => new(x.r * d, x.g * d, x.b * d, x.a * d);
    public static bool operator ==(Color x, Color y) { var d = x - y; return d.r * d.r + d.g * d.g + d.b * d.b + d.a * d.a < 9.99999944E-11f; }
    public static bool operator !=(Color x, Color y) => !(x == y);
    public override bool Equals(object o) => o is Color c && (r, g, b, a).Equals((c.r, c.g, c.b, c.a));
    public override int GetHashCode() => (r, g, b, a).GetHashCode();
    public override string ToString() => "RGBA" + Mathf.F("F3", r, g, b, a);
}
[Serializable] public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte B(float f) => (byte)M.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}
[Serializable] public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
    public float xMin { get => x; set { float m = xMax; x = value; width = m - x; } }
    public float yMin { get => y; set { float m = yMax; y = value; height = m - y; } }
    public float xMax { get => x + width; set => width = value - x; }
    public float yMax { get => y + height; set => height = value - y; }
    public Vector2 size { get => new(width, height); set { width = value.x; height = value.y; } }
    public Vector2 min { get => new(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
    public override bool Equals(object o) => o is Rect r && (x, y, width, height).Equals((r.x, r.y, r.width, r.height));
    public override int GetHashCode() => (x, y, width, height).GetHashCode();
    public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
}
[Serializable] public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2; }
    public Vector3 size { get => extents * 2; set => extents = value / 2; }
    public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
    public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
    public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) / 2; center = min + extents; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
}
[Serializable] public struct Ray
{
    Vector3 d;
    public Vector3 origin { get; set; }
    public Vector3 direction { get => d; set => d = value.normalized; }
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; d = direction.normalized; }
}
