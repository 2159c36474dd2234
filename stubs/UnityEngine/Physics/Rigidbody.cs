// Stand-in for UnityEngine.Rigidbody, ForceMode and CollisionDetectionMode: each fixed step adds gravity and queued acceleration to velocity and moves the transform by it, unless kinematic.
namespace UnityEngine
{
    public enum ForceMode { Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    public class Rigidbody : Component
    {
        Vector3 accel;

        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode) => accel += force;

        // Bodies never sleep here, so there is nothing to wake.
        public void WakeUp() { }

        public Vector3 ClosestPointOnBounds(Vector3 p)
        {
            bool any = false;
            var b = new Bounds(position, Vector3.zero);
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.enabled) { if (any) b.Encapsulate(c.bounds); else b = c.bounds; any = true; }
            return b.ClosestPoint(p);
        }

        protected internal override void StandInFixed()
        {
            var a = accel;
            accel = Vector3.zero;
            if (isKinematic) return;
            float dt = Time.deltaTime;
            velocity += ((useGravity ? Physics.gravity : Vector3.zero) + a) * dt;
            transform.position += velocity * dt;
        }
    }
}
