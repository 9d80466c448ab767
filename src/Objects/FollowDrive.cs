using UnityEngine;
using Entanglement.Extensions;

namespace Entanglement.Objects
{
    // The follower course-correction, shared by everything that copies motion.
    public static class FollowDrive
    {
        const float PositionShare = 0.25f; // fraction of the remaining gap closed in one step
        const float RotationShare = 0.3f;
        const float MaxAcceleration = 1200f; // m/s2
        const float MaxAngularAcceleration = 1500f; // rad/s2
        const float WorldLimit = 50000f; // a position this size is a sentinel, not a gap

        /// <summary>
        /// Per physics step: pushes the body toward the target with an acceleration-mode force,
        /// then turns it unless all three rotation axes are frozen. Mass never enters, since both
        /// calls use ForceMode.Acceleration.
        /// </summary>
        public static void Steer(Rigidbody rb, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, Vector3 target, Quaternion targetRotation, Vector3 targetVelocity, Vector3 targetAngularVelocity, float dt)
        {
            Vector3 a = Acceleration(position, velocity, target, targetVelocity, dt);
            // Gravity is taken off the demand so the step still lands on target; without it a
            // gravity body would sag by g every step.
            if (rb.useGravity) a = FastMath.Sub(a, Physics.gravity);
            rb.AddForce(a, ForceMode.Acceleration);

            // Only a full FreezeRotation skips torque; a body with one or two rotation axes frozen
            // still gets it.
            if ((rb.constraints & RigidbodyConstraints.FreezeRotation) != RigidbodyConstraints.FreezeRotation)
                rb.AddTorque(AngularAcceleration(rotation, angularVelocity, targetRotation, targetAngularVelocity, dt), ForceMode.Acceleration);
        }

        // A body whose coordinates are absurd is a sentinel, not a gap to close.
        public static bool Sane(Vector3 p)
        {
            // Squared length, so the limit below is squared too. A NaN or infinite component makes
            // d NaN or infinite and fails the test.
            float d = p.x * p.x + p.y * p.y + p.z * p.z;
            return !float.IsNaN(d) && !float.IsInfinity(d) && d < WorldLimit * WorldLimit;
        }

        public static Vector3 Acceleration(Vector3 position, Vector3 velocity, Vector3 target, Vector3 targetVelocity, float dt)
        {
            // A zero or negative step would divide by zero below; no push is the answer then.
            if (dt <= 0f) return Vector3.zero;
            // Close a quarter of the gap this step and match the target velocity, then kv turns
            // that velocity change into an acceleration. With dt 0.01 and a 0.1m gap: 0.025m this
            // step, a 2.5 m/s correction, 250 m/s2 demanded.
            float kp = PositionShare / dt;
            float kv = 1f / dt;
            return Cap(FastMath.V(
                (targetVelocity.x + (target.x - position.x) * kp - velocity.x) * kv,
                (targetVelocity.y + (target.y - position.y) * kp - velocity.y) * kv,
                (targetVelocity.z + (target.z - position.z) * kp - velocity.z) * kv), MaxAcceleration);
        }

        // The torque that turns a body toward where its owner's one is. The error
        // is taken as the axis-angle of the rotation that remains.
        public static Vector3 AngularAcceleration(Quaternion rotation, Vector3 angularVelocity, Quaternion target, Vector3 targetAngularVelocity, float dt)
        {
            if (dt <= 0f) return Vector3.zero;

            // Always the short way round, else the body would spin to go a little.
            Quaternion error = FastMath.Mul(target, FastMath.Inverse(rotation));
            // q and -q are the same rotation; a non-negative w keeps the angle at most 180
            // degrees.
            if (error.w < 0f) { error.x = -error.x; error.y = -error.y; error.z = -error.z; error.w = -error.w; }

            // Rounding can push w a hair past 1, which would make Sqrt and Acos give NaN.
            float w = FastMath.Clamp(error.w, -1f, 1f);
            float sin = (float)System.Math.Sqrt(1f - w * w);
            // Near zero angle, acos(w)/sin tends to 1, so the factor 2 is used directly instead of
            // dividing by almost nothing. Otherwise the vector part times 2·acos(w)/sin is the
            // axis times the angle in radians.
            float angle = sin < 0.0001f ? 2f : 2f * (float)System.Math.Acos(w) / sin;
            Vector3 e = FastMath.V(error.x * angle, error.y * angle, error.z * angle);
            // Any NaN that still gets through means no turn at all rather than a NaN torque.
            if (float.IsNaN(e.x) || float.IsNaN(e.y) || float.IsNaN(e.z)) e = Vector3.zero;

            // Same rule as the position drive: close 30% of the angle this step and match the
            // target spin.
            float kp = RotationShare / dt;
            float kv = 1f / dt;
            return Cap(FastMath.V(
                (targetAngularVelocity.x + e.x * kp - angularVelocity.x) * kv,
                (targetAngularVelocity.y + e.y * kp - angularVelocity.y) * kv,
                (targetAngularVelocity.z + e.z * kp - angularVelocity.z) * kv), MaxAngularAcceleration);
        }

        // A desired acceleration is clamped rather than dropped, so a real swing
        // is followed quickly while one long way off cannot fling the body.
        static Vector3 Cap(Vector3 a, float max)
        {
            float s = FastMath.SqrMag(a);
            // A NaN demand, for example from a NaN input, is dropped entirely.
            if (float.IsNaN(s)) return Vector3.zero;
            if (s <= max * max) return a;
            // Direction is kept and only the length is scaled. A 2400 m/s2 demand against the 1200
            // limit comes out at half size.
            return FastMath.Mul(a, max / (float)System.Math.Sqrt(s));
        }
    }
}
