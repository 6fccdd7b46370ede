// Stand-in for Unity (UnityEngine): Bounds, Rect, Color, Gradient, AnimationCurve.
using System;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public bool Intersects(Bounds b)
        {
            Vector3 a0 = min, a1 = max, b0 = b.min, b1 = b.max;
            return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;
        }
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 position { get => new(x, y); set { x = value.x; y = value.y; } }
        public Vector2 center => new(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        /// <summary>
        /// Compares the channels exactly, whereas Unity's Color equality also treats colors whose
        /// channels differ only very slightly as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>
    /// Always blends linearly between neighbouring keys. Unity's Gradient also has a mode that
    /// holds each key's color fixed until the next key, and this stub has no such mode.
    /// </summary>
    public class Gradient
    {
        GradientColorKey[] colors = { new(Color.white, 0), new(Color.white, 1) };
        GradientAlphaKey[] alphas = { new(1, 0), new(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone(); Array.Sort(colors, (p, q) => p.time.CompareTo(q.time));
            alphas = (GradientAlphaKey[])alphaKeys.Clone(); Array.Sort(alphas, (p, q) => p.time.CompareTo(q.time));
        }
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colors.Length > 0)
            {
                int i = 0;
                while (i < colors.Length - 1 && colors[i + 1].time < time) i++;
                if (time <= colors[0].time || i == colors.Length - 1) c = colors[time <= colors[0].time ? 0 : i].color;
                else c = Color.Lerp(colors[i].color, colors[i + 1].color, Mathf.InverseLerp(colors[i].time, colors[i + 1].time, time));
            }
            float a = 1;
            if (alphas.Length > 0)
            {
                int i = 0;
                while (i < alphas.Length - 1 && alphas[i + 1].time < time) i++;
                if (time <= alphas[0].time || i == alphas.Length - 1) a = alphas[time <= alphas[0].time ? 0 : i].alpha;
                else a = Mathf.Lerp(alphas[i].alpha, alphas[i + 1].alpha, Mathf.InverseLerp(alphas[i].time, alphas[i + 1].time, time));
            }
            c.a = a;
            return c;
        }
    }

    public enum WrapMode { ClampForever = 8 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>
    /// Only stores and sorts keyframes. Unlike Unity's AnimationCurve, this stub has no Evaluate to
    /// sample the curve at a time.
    /// </summary>
    public class AnimationCurve
    {
        Keyframe[] keyframes;
        public WrapMode preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public Keyframe[] keys
        {
            get => (Keyframe[])keyframes.Clone();
            set { keyframes = (Keyframe[])(value ?? Array.Empty<Keyframe>()).Clone(); Array.Sort(keyframes, (p, q) => p.time.CompareTo(q.time)); }
        }
        public int length => keyframes.Length;
    }
}
