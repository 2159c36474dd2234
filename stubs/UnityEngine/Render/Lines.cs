// Stand-in for UnityEngine.Gradient, AnimationCurve, LineRenderer and TrailRenderer: curves and gradients evaluate, lines keep their points, trails record the path each frame and drop points older than time.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// The getter hands out the live array, so writing one element changes the gradient;
        /// Unity's getter returns a copy.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };

        public Color Evaluate(float time)
        {
            var c = colorKeys; var a = alphaKeys;
            Color rgb = c[0].color;
            for (int i = 0; i < c.Length; i++)
            {
                if (time <= c[i].time) { rgb = i == 0 ? c[0].color : Color.Lerp(c[i - 1].color, c[i].color, Mathf.InverseLerp(c[i - 1].time, c[i].time, time)); break; }
                rgb = c[i].color;
            }
            float al = a[0].alpha;
            for (int i = 0; i < a.Length; i++)
            {
                if (time <= a[i].time) { al = i == 0 ? a[0].alpha : Mathf.Lerp(a[i - 1].alpha, a[i].alpha, Mathf.InverseLerp(a[i - 1].time, a[i].time, time)); break; }
                al = a[i].alpha;
            }
            return new Color(rgb.r, rgb.g, rgb.b, al);
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// Returns the live array, so writing one key changes the curve; Unity's getter returns a
        /// copy.
        /// </summary>
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart, 0, 0), new Keyframe(timeEnd, valueEnd, 0, 0));

        internal static AnimationCurve Line(float v0, float v1) => new AnimationCurve(new Keyframe(0, v0, v1 - v0, v1 - v0), new Keyframe(1, v1, v1 - v0, v1 - v0));

        // Cubic Hermite between neighbouring keys, held flat outside them.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > keys[i].time) continue;
                Keyframe a = keys[i - 1], b = keys[i];
                float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
                // An infinite tangent gives infinity or NaN here, where Unity treats it as a step
                // that holds the earlier key's value.
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }

    // Stand-in only: the width and colour settings LineRenderer and TrailRenderer share (in Unity each has its own copy).
    public abstract class StrokeRenderer : Renderer
    {
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Line(1, 1);
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => widthCurve.Evaluate(0) * widthMultiplier; set => widthCurve = AnimationCurve.Line(value / widthMultiplier, widthCurve.Evaluate(1)); }
        public float endWidth { get => widthCurve.Evaluate(1) * widthMultiplier; set => widthCurve = AnimationCurve.Line(widthCurve.Evaluate(0), value / widthMultiplier); }

        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get => colorGradient.Evaluate(0); set => SetColors(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1); set => SetColors(startColor, value); }

        void SetColors(Color a, Color b) => colorGradient = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(a, 0), new GradientColorKey(b, 1) },
            alphaKeys = new[] { new GradientAlphaKey(a.a, 0), new GradientAlphaKey(b.a, 1) },
        };

        internal abstract IList<Vector3> Points { get; }

        internal override bool WorldSpaceBounds(out Bounds b)
        {
            // Bounds here always take in the object's position and ignore the line width; Unity's
            // enclose only the drawn stroke, width included.
            b = new Bounds(transform.position, Vector3.zero);
            for (int i = 0; i < Points.Count; i++) b.Encapsulate(ToWorld(Points[i]));
            return true;
        }

        internal virtual Vector3 ToWorld(Vector3 p) => p;
    }

    public class LineRenderer : StrokeRenderer
    {
        List<Vector3> pts = new List<Vector3> { Vector3.zero, new Vector3(0, 0, 1) };
        public bool useWorldSpace { get; set; } = true;
        /// <summary>
        /// Stored only; nothing here builds geometry from these vertex counts.
        /// </summary>
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => pts.Count;
            set { while (pts.Count < value) pts.Add(Vector3.zero); if (pts.Count > value) pts.RemoveRange(value, pts.Count - value); }
        }

        public void SetPosition(int index, Vector3 position) => pts[index] = position;
        public Vector3 GetPosition(int index) => pts[index];

        internal override IList<Vector3> Points => pts;
        protected internal override void StandInAwake() => pts = new List<Vector3>(pts);   // an Instantiate copy gets its own points
        internal override Vector3 ToWorld(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
    }

    public class TrailRenderer : StrokeRenderer
    {
        List<Vector3> pts = new List<Vector3>();
        List<float> born = new List<float>();
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public int positionCount => pts.Count;
        public Vector3 GetPosition(int index) => pts[index];
        public void Clear() { pts.Clear(); born.Clear(); }

        internal override IList<Vector3> Points => pts;
        protected internal override void StandInAwake() { pts = new List<Vector3>(pts); born = new List<float>(born); }

        // Points older than `time` fall off the tail; a new one is laid once the object has moved minVertexDistance.
        protected internal override void StandInFrame()
        {
            float now = Time.time;
            while (born.Count > 0 && now - born[0] > time) { born.RemoveAt(0); pts.RemoveAt(0); }
            if (!enabled || !emitting) return;
            var p = transform.position;
            if (pts.Count == 0 || Vector3.Distance(pts[pts.Count - 1], p) >= minVertexDistance) { pts.Add(p); born.Add(now); }
        }
    }
}
