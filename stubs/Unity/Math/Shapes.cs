// Stand-in for UnityEngine.Rect/Bounds/AnimationCurve/Keyframe/WrapMode (Unity engine): plain geometry and curve data.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; Array.Sort(this.keys, (p, q) => p.time.CompareTo(q.time)); }
        public int length => keys.Length;
        // Linear between keys, clamped outside them.
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                {
                    var p = keys[i - 1]; var q = keys[i]; float span = q.time - p.time;
                    // Unity evaluates between keys with a cubic Hermite curve using each key's
                    // tangents, which are zero for keys made from time and value alone. Values
                    // between keys therefore differ from this straight line, and only the key
                    // values themselves agree.
                    return span <= 0 ? q.value : p.value + (q.value - p.value) * (t - p.time) / span;
                }
            return keys[keys.Length - 1].value;
        }
    }
}
