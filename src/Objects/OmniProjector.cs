/*
 * Splits an Omniwheel character's rigidbodies into the projection bodies and the rest, freezes and
 * restores the projection bodies, and keeps the behaviour from tipping or charging. SyncBodies
 * passes every rigidbody under a root to WithoutProjection. That method gathers the projection
 * anchor transforms and drops any body that has "Proj" in its name or sits under an anchor. Pin
 * records each non-kinematic body under the four projection transforms in a list the caller owns,
 * then freezes it. Unpin walks that same list to restore the bodies and then clears it, so each
 * Pin call should be matched by one Unpin with the same list.
 */
using System.Collections.Generic;
using System.Text;
using PuppetMasta;
using UnityEngine;

namespace Entanglement.Objects
{
    public static class OmniProjector
    {
        /// <summary>
        /// Set before the first verbose dump is attempted, so the parameter list is logged at most
        /// once, even if that attempt finds no animator.
        /// </summary>
        private static bool paramsLogged;

        public struct Pinned
        {
            public Rigidbody body;
            /// <summary>
            /// The body's useGravity value before freezing, which Unpin writes back.
            /// </summary>
            public bool gravity;
        }

        /// <summary>
        /// The rigidbodies under the root, minus those belonging to the BehaviourOmniwheel projection
        /// (hips, chest, head, gun prop and projection animator anchors, or any body named with "Proj").
        /// </summary>
        public static Rigidbody[] SyncBodies(GameObject root)
        {
            Rigidbody[] all = root.GetComponentsInChildren<Rigidbody>(true);
            // An empty array is returned as is, and a null result becomes a new empty array.
            if (all == null || all.Length == 0) return all ?? new Rigidbody[0];

            BehaviourOmniwheel b = null;
            // Any failure in the lookup counts as no behaviour, so every body is returned
            // unfiltered.
            try { b = root.GetComponentInChildren<BehaviourOmniwheel>(true); } catch { b = null; }
            if (b)
                return WithoutProjection(all, b);

            return all;
        }

        private static Rigidbody[] WithoutProjection(Rigidbody[] all, BehaviourOmniwheel behaviour)
        {
            // Add skips null and repeated transforms, so two fields pointing at the same transform
            // give only one anchor.
            List<Transform> anchors = new List<Transform>(5);
            Add(anchors, behaviour.hipsProjTransform);
            Add(anchors, behaviour.chestProjTransform);
            Add(anchors, behaviour.headProjTransform);
            Add(anchors, behaviour.gunPropTransform);
            if (behaviour.projectionAnimator)
                Add(anchors, behaviour.projectionAnimator.transform);

            List<Rigidbody> keep = new List<Rigidbody>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                Rigidbody rb = all[i];
                // Destroyed or null entries are left out of the result.
                if (!rb) continue;
                if (IsProjection(rb, anchors)) continue;
                keep.Add(rb);
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Resets the unbalanced timer and charge jump so the Omni doesn't tip over or charge.
        /// </summary>
        public static void KeepUpright(BehaviourOmniwheel behaviour)
        {
            if (!behaviour) return;

            try
            {
                behaviour._unbalancedTimer = 0f;
                behaviour._chargeJump = false;
            }
            catch { }

            // The rest only dumps the animator's parameter names and types once, when verbose
            // logging is on.
            if (paramsLogged || !EntangleLogger.verbose) return;
            paramsLogged = true;
            try
            {
                Animator a = behaviour.projectionAnimator;
                if (!a) return;
                var ps = a.parameters;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; ps != null && i < ps.Length; i++)
                    sb.Append(i > 0 ? ", " : "").Append(ps[i].name).Append(' ').Append(ps[i].type);
                EntangleLogger.Debug("[Omni] projection animator parameters: " + sb, System.ConsoleColor.White);
            }
            catch { }
        }

        /// <summary>
        /// Freeze the projection's rigidbodies by making them kinematic without gravity; Unpin restores them.
        /// </summary>
        public static void Pin(BehaviourOmniwheel behaviour, List<Pinned> pinned)
        {
            if (!behaviour) return;

            // Pinning re-enables the behaviour and its projection animator if either was disabled.
            if (!behaviour.enabled) behaviour.enabled = true;
            if (behaviour.projectionAnimator && !behaviour.projectionAnimator.enabled)
                behaviour.projectionAnimator.enabled = true;

            PinTree(behaviour.hipsProjTransform, pinned);
            PinTree(behaviour.chestProjTransform, pinned);
            PinTree(behaviour.headProjTransform, pinned);
            PinTree(behaviour.gunPropTransform, pinned);
        }

        public static void Unpin(List<Pinned> pinned)
        {
            for (int i = 0; i < pinned.Count; i++)
            {
                try
                {
                    Rigidbody rb = pinned[i].body;
                    if (!rb) continue;
                    rb.isKinematic = false;
                    rb.useGravity = pinned[i].gravity;
                }
                catch { }
            }
            // Clearing lets the same list be reused by the next Pin.
            pinned.Clear();
        }

        private static void PinTree(Transform root, List<Pinned> pinned)
        {
            if (!root) return;

            Rigidbody self = root.GetComponent<Rigidbody>();
            if (self) Freeze(self, pinned);

            // This array also includes the root's own body, and trees can overlap (for example
            // chest under hips). Freeze skips bodies that are already kinematic, so each body is
            // recorded only once.
            Rigidbody[] rbs = root.GetComponentsInChildren<Rigidbody>(true);
            if (rbs == null) return;
            for (int i = 0; i < rbs.Length; i++) Freeze(rbs[i], pinned);
        }

        private static void Freeze(Rigidbody rb, List<Pinned> pinned)
        {
            // Bodies that were already kinematic are neither recorded nor changed, so Unpin never
            // makes them non-kinematic.
            if (!rb || rb.isKinematic) return;

            pinned.Add(new Pinned { body = rb, gravity = rb.useGravity });
            // Motion is zeroed before switching to kinematic so the body stops where it is.
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.useGravity = false;
            rb.isKinematic = true;
        }

        private static void Add(List<Transform> list, Transform value)
        {
            if (!value) return;
            for (int i = 0; i < list.Count; i++) if (list[i] == value) return;
            list.Add(value);
        }

        private static bool IsProjection(Rigidbody rb, List<Transform> anchors)
        {
            string n = rb.gameObject.name;
            // The match ignores case, so names like "HeadProjection" or "gun_proj" both count as
            // projection bodies.
            if (!string.IsNullOrEmpty(n) && n.IndexOf("Proj", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // This walks from the body up through every parent, so the anchor's own body and any
            // body below it both match.
            for (Transform t = rb.transform; t; t = t.parent)
                for (int i = 0; i < anchors.Count; i++)
                    if (t == anchors[i]) return true;

            return false;
        }
    }
}
