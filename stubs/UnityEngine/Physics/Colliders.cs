// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider and PhysicMaterial: world bounds and ray tests for box and sphere shapes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PhysicMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public class PhysicMaterial : Object
    {
        public float bounciness { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        static Collider()
        {
            Driver.OnReset += All.Clear;
            // src finds the material type as "UnityEngine.PhysicMaterial, UnityEngine.PhysicsModule": that module is this assembly.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == "UnityEngine.PhysicsModule" ? typeof(Collider).Assembly : null;
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        protected internal override void StandInAwake() => All.Add(this);

        // Sweeps a sphere of radius sweep (0 = a ray) along a unit direction; t is the world distance travelled.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float sweep, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float sweep, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            var tr = transform;
            Vector3 o = tr.InverseTransformPoint(origin), d = tr.InverseTransformPoint(origin + dir) - o, zero = tr.TransformPoint(Vector3.zero);
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1; float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                var unit = Vector3.zero; unit[i] = 1f;
                float scale = (tr.TransformPoint(unit) - zero).magnitude;
                // A sphere cast meets the box grown by the radius along each axis, so near edges
                // and corners it hits sooner, or where Unity's rounded sweep would miss.
                float ext = Mathf.Abs(size[i]) * 0.5f + (scale > 0f ? sweep / scale : 0f);
                float lo = center[i] - ext, hi = center[i] + ext;
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < lo || o[i] > hi) return false; continue; }
                float a = (lo - o[i]) / d[i], b = (hi - o[i]) / d[i];
                float s = -1f;
                if (a > b) { (a, b) = (b, a); s = 1f; }
                if (a > tMin) { tMin = a; axis = i; side = s; }
                if (b < tMax) tMax = b;
                if (tMin > tMax) return false;
            }
            // Like Unity, a cast that starts inside the shape does not hit it.
            if (axis < 0 || tMin < 0f) return false;
            t = tMin;
            var n = Vector3.zero; n[axis] = side;
            normal = (tr.TransformPoint(n) - zero).normalized;
            point = origin + dir * t - normal * sweep;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        internal override bool Cast(Vector3 origin, Vector3 dir, float sweep, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            Vector3 c = transform.TransformPoint(center), m = origin - c;
            float r = WorldRadius + sweep, b = Vector3.Dot(m, dir), q = m.sqrMagnitude - r * r;
            if (q < 0f) return false;
            float disc = b * b - q;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            normal = (origin + dir * t - c).normalized;
            point = c + normal * WorldRadius;
            return true;
        }
    }

    // The default capsule (radius 0.5, height 2, along y), as CreatePrimitive makes it; it takes part in bounds, not in casts.
    public class CapsuleCollider : Collider
    {
        public override Bounds bounds => new Bounds(transform.position, Vector3.Scale(transform.lossyScale, new Vector3(1f, 2f, 1f)));
    }

    /// <summary>
    /// No shape here: its bounds are a point at the transform's position and casts never hit it,
    /// whereas Unity uses its mesh.
    /// </summary>
    public class MeshCollider : Collider { }
}
