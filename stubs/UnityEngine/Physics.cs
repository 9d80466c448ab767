// Stand-in for the engine's physics (UnityEngine): bodies and colliders as plain state, and the
// collision a contact message carries. Nothing is simulated: a force changes the velocity by what it
// asks for in one fixed step, and only the setters move a body.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Acceleration = 5
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotation = 112
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }

    public class Rigidbody : Component
    {
        public Rigidbody() { }
        public Rigidbody(IntPtr pointer) : base(pointer) { }

        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// The body's pose is its transform's.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode) { velocity += force * Time.fixedDeltaTime; }
        public void AddTorque(Vector3 torque, ForceMode mode) { angularVelocity += torque * Time.fixedDeltaTime; }

        /// <summary>
        /// With no simulation there is nothing to pause.
        /// </summary>
        public void Sleep() { }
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
