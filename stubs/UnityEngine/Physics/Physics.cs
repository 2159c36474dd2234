// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction: ray and sphere casts against the scene's enabled colliders, layer masks honoured.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Always the collider's transform here; Unity gives the attached Rigidbody's transform
        /// when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        static readonly Vector3 Earth = new Vector3(0f, -9.81f, 0f);

        static Physics() { Driver.OnReset += () => gravity = Earth; }

        public static Vector3 gravity { get; set; } = Earth;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, 0f, direction, out _, maxDistance, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, q);

        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            if (direction.sqrMagnitude == 0f) return false;
            var dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            Collider.All.RemoveAll(c => c == null);
            foreach (var c in Collider.All)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (!c.Cast(origin, dir, radius, out float t, out var p, out var n) || t > best) continue;
                best = t; found = true;
                hitInfo = new RaycastHit { point = p, normal = n, distance = t, collider = c };
            }
            return found;
        }
    }
}
