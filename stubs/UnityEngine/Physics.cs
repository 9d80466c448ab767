// Stand-in for the engine's physics (UnityEngine): bodies and colliders as plain state, and the
// collision a contact message carries. Nothing is simulated: a force changes the velocity by what it
// asks for in one fixed step, and only the setters move a body. Overlap and ray queries test the
// colliders' bounds.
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
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, UnhollowerBaseLib.Il2CppReferenceArray<Collider> results)
        {
            int count = 0;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (count == results.Length) break;
                if (Reaches(collider, position, radius)) results[count++] = collider;
            }
            return count;
        }

        /// <summary>
        /// The enabled colliders of the layers whose bounds the ray crosses within the distance.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new System.Collections.Generic.List<RaycastHit>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                Bounds b = collider.bounds;
                Vector3 lo = b.center - b.extents, hi = b.center + b.extents;
                float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
                float[] min = { lo.x, lo.y, lo.z }, max = { hi.x, hi.y, hi.z };
                float near = 0f, far = maxDistance;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Mathf.Abs(d[axis]) < 1e-6f) { if (o[axis] < min[axis] || o[axis] > max[axis]) far = -1f; continue; }
                    float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                    near = Mathf.Max(near, Mathf.Min(t1, t2));
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                if (near <= far) hits.Add(new RaycastHit { collider = collider });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return System.Array.FindAll(Object.FindObjectsOfType<Collider>(), c => Reaches(c, position, radius));
        }

        private static bool Reaches(Collider collider, Vector3 position, float radius)
        {
            Bounds b = collider.bounds;
            var min = b.center - b.extents;
            var max = b.center + b.extents;
            var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
            return collider.enabled && (closest - position).sqrMagnitude <= radius * radius;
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

        public static implicit operator int(LayerMask mask) { return mask.value; }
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
        /// <summary>
        /// The centre of mass is taken to be the body's position, whereas Unity adds the body's
        /// centerOfMass offset.
        /// </summary>
        public Vector3 worldCenterOfMass => position;

        /// <summary>
        /// The body's pose is its transform's.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// The mode and the mass are ignored, and every force adds force times the fixed step.
        /// Unity instead applies an Impulse all at once and divides Force and Impulse by the mass.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { velocity += force * Time.fixedDeltaTime; }
        /// <summary>
        /// Torque likewise ignores the mode and the body's inertia.
        /// </summary>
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

        /// <summary>
        /// The point of the bounds nearest the position.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            Vector3 min = b.center - b.extents, max = b.center + b.extents;
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }

        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds { center = transform.TransformPoint(center), extents = new Vector3(r, r, r) };
            }
        }
    }

    /// <summary>
    /// Bounds are not overridden, so a box counts as a point at its transform for overlaps and
    /// rays, whatever its size or center, whereas Unity's bounds span the box.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    /// <summary>
    /// Only the collider is filled in, while Unity's RaycastHit also carries point, normal and
    /// distance.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider;
    }

    public class Collision : Il2CppSystem.Object
    {
        public Collision() { }
        public Collision(IntPtr pointer) : base(pointer) { }

        public Rigidbody rigidbody { get; set; }
        public Collider collider { get; set; }
        public Vector3 impulse { get; set; }
        public Vector3 relativeVelocity { get; set; }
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
        public Collider thisCollider;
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
