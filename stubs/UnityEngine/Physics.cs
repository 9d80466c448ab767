// Stand-in for the engine's physics (UnityEngine): bodies and colliders as plain state, and the
// collision a contact message carries. Nothing is simulated: a force changes the velocity by what it
// asks for in one fixed step, and only the setters move a body. Overlap queries test the colliders'
// bounds.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Impulse = 1,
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

        /// <summary>
        /// Nothing collides in the stand-in, so there is nothing to leave out.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }

        /// <summary>
        /// The enabled colliders whose bounds reach into the sphere, as many as results holds.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var results = new UnhollowerBaseLib.Il2CppReferenceArray<Collider>(Object.FindObjectsOfType<Collider>().Length);
            var found = new Collider[OverlapSphereNonAlloc(position, radius, results)];
            for (int i = 0; i < found.Length; i++) found[i] = results[i];
            return found;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, UnhollowerBaseLib.Il2CppReferenceArray<Collider> results)
        {
            int count = 0;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (count == results.Length) break;
                Bounds b = collider.bounds;
                var min = b.center - b.extents;
                var max = b.center + b.extents;
                var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                if (collider.enabled && (closest - position).sqrMagnitude <= radius * radius) results[count++] = collider;
            }
            return count;
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
    }

    public struct LayerMask
    {
        public int value;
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
        public float mass { get; set; } = 1f;
        public Vector3 worldCenterOfMass => position;

        /// <summary>
        /// The body's pose is its transform's.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode) { velocity += force * Time.fixedDeltaTime; }
        public void AddTorque(Vector3 torque, ForceMode mode) { angularVelocity += torque * Time.fixedDeltaTime; }

        /// <summary>
        /// An impulse changes the velocity at once by itself over the mass; the turn it would give is left out.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            velocity += mode == ForceMode.Impulse ? force * (1f / mass) : force * Time.fixedDeltaTime;
        }

        /// <summary>
        /// With no simulation there is nothing to pause.
        /// </summary>
        public void Sleep() { }
        public bool IsSleeping() { return false; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>
        /// A collider of no particular shape is taken as a point.
        /// </summary>
        public virtual Bounds bounds => new Bounds { center = transform.position };
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds { center = transform.position, extents = new Vector3(r, r, r) };
            }
        }
    }

    public class Collision
    {
        public Collision() { }
        public Collision(IntPtr pointer) { }

        public Rigidbody rigidbody { get; set; }
        public Collider collider { get; set; }
        public Vector3 impulse { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public GameObject gameObject => collider ? collider.gameObject : rigidbody ? rigidbody.gameObject : null;
        public Transform transform => gameObject ? gameObject.transform : null;
        public ContactPoint GetContact(int index) { return contacts[index]; }
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public class FixedJoint : Joint
    {
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
    }
}
