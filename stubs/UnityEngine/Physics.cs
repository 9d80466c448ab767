// Stand-in for the engine's physics components (UnityEngine): bodies and colliders with their
// settings as plain values, and the collision a contact message carries. Nothing is simulated.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class Collision
    {
        public Rigidbody rigidbody { get; set; }
        public Vector3 impulse { get; set; }
    }
}
