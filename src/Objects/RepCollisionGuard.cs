using System.Collections.Generic;
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Representation;
using PuppetMasta;
using StressLevelZero.AI;
using StressLevelZero.Data;
using StressLevelZero.Props;
using StressLevelZero.Rig;
using UnhollowerBaseLib;
using UnityEngine;

namespace Entanglement.Objects
{
    // Keeps remote player reps from colliding with bodies in the local
    // physics world.
    //
    // A few times a second, every rep scans a sphere around its root and its
    // first tracked transform. Each rigidbody found is classified once: NPCs,
    // other reps and the local player are left alone. The rest have their
    // solid colliders set to ignore the rep's solid colliders, either always
    // (when the guard is enabled) or only for platforms and buttons.
    //
    // The same joint walk also tells other systems whether a body is held to
    // the world (IsHeldToWorld).
    public static class RepCollisionGuard
    {
        /// <summary>Master switch: ignore every non-excluded body near a rep. Off by default.</summary>
        public static bool enabled = false;

        /// <summary>Ignore platforms and buttons near a rep, even while the master switch is off.</summary>
        public static bool platforms = true;

        // One scan per quarter second, not every Update.
        private const float scanInterval = 0.25f;
        /// <summary>
        /// Radius in world units around each scan centre, so each rep covers two 2.5-unit spheres.
        /// </summary>
        private const float scanRadius = 2.5f;
        // Every few seconds, a rep's handled bodies are examined again; a new
        // colliders array resets them at once.
        private const float repairInterval = 8f;

        // How many joints deep HeldToWorld follows a chain.
        private const int MaxChain = 8;

        private static float nextScan;

        /// <summary>
        /// Per-rep state. handled holds body instance ids already processed against the current
        /// colliders array.
        /// </summary>
        private class RepPairs
        {
            public Collider[] colliders;
            public float repairAt;
            public readonly HashSet<int> handled = new HashSet<int>();
        }

        private static readonly Dictionary<long, RepPairs> pairs = new Dictionary<long, RepPairs>();

        public static void OnSceneCleanup()
        {
            pairs.Clear();
            // Every cache is keyed by instance id, which is only meaningful within one scene.
            platformCache.Clear();   // stale after a map change
            buttonCache.Clear();
            skipCache.Clear();
            nextScan = 0f;
        }

        /// <summary>
        /// Runs the scan on a quarter-second cadence.
        /// </summary>
        public static void Tick()
        {
            if (!enabled && !platforms) return;
            if (!SteamIntegration.hasLobby) return;
            // IsLocalPlayer and LocalRigReady both read the local rig, so nothing runs until it
            // exists and is active.
            if (!LocalRigReady()) return;

            // Scene time is used, so the cadence follows the game's time scale.
            if (Time.time < nextScan)
                return;
            nextScan = Time.time + scanInterval;

            Dictionary<long, PlayerRepresentation> reps = PlayerRepresentation.representations;
            if (reps.Count == 0)
                return;

            // Classification is bounded per scan, so a fresh map's first cost is
            // spread across several scans.
            classifyBudget = ClassifyPerScan;
            // A hard time limit for the whole scan.
            scanStart = System.Diagnostics.Stopwatch.GetTimestamp();

            foreach (KeyValuePair<long, PlayerRepresentation> entry in reps)
            {
                PlayerRepresentation rep = entry.Value;
                // A parked rep or one without colliders has nothing to ignore collisions with.
                if (rep == null || rep.repRoot == null || rep.colliders == null
                    || rep.colliders.Length == 0 || rep.Parked)
                    continue;
                try
                {
                    // A failure for one rep is logged and the loop goes on to the next rep.
                    GuardRep(entry.Key, rep);
                }
                catch (System.Exception error)
                {
                    EntangleLogger.Warn("[RepCollision] " + error.Message);
                }
            }

            // Keep the caches from growing without bound.
            if (platformCache.Count > 2048) platformCache.Clear();
            if (buttonCache.Count > 2048) buttonCache.Clear();
            if (skipCache.Count > 4096) skipCache.Clear();
        }

        private static void GuardRep(long id, PlayerRepresentation rep)
        {
            RepPairs state;
            if (!pairs.TryGetValue(id, out state))
            {
                state = new RepPairs();
                pairs[id] = state;
            }

            // A new colliders array means IgnoreCollision pairs were set on the old colliders, so
            // every body must be handled again for the new ones.
            if (!ReferenceEquals(state.colliders, rep.colliders) || Time.time >= state.repairAt)
            {
                state.colliders = rep.colliders;
                state.handled.Clear();
                // The low three bits of the id add 0 to 1.75 s, staggering reps. For example, id
                // 13 gives 13 & 7 = 5, so 8 + 1.25 = 9.25 s.
                state.repairAt = Time.time + repairInterval + (int)(id & 7L) * 0.25f;
            }

            Scan(rep, state, rep.repRoot.position);
            // The first tracked transform gets a scan of its own.
            if (rep.repTransforms[0] != null)
                Scan(rep, state, rep.repTransforms[0].position);
        }

        private static void Scan(PlayerRepresentation rep, RepPairs state, Vector3 centre)
        {
            int count;
            try
            {
                // Results past the 128-slot buffer are dropped; those bodies can be caught by a
                // later scan.
                count = Physics.OverlapSphereNonAlloc(centre, scanRadius, overlapBuffer);
            }
            catch
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                Collider other = overlapBuffer[i];
                if (other == null) continue;

                Rigidbody body = other.attachedRigidbody;
                if (body == null) continue;

                int bodyId = body.GetInstanceID();
                // A handled body is skipped before the time check, so repeat hits cost almost
                // nothing.
                if (state.handled.Contains(bodyId))
                    continue;

                // Once the time limit runs out, the rest waits for the next scan.
                if (System.Diagnostics.Stopwatch.GetTimestamp() - scanStart > scanBudgetTicks)
                    return;

                bool excluded;
                if (!skipCache.TryGetValue(bodyId, out excluded))
                {
                    // A body skipped here is not added to handled, so it is tried again on the
                    // next scan.
                    if (classifyBudget <= 0)
                        continue;   // unclassified; examined next scan
                    classifyBudget--;
                    // The exclusion is cached per body globally, but handled is per rep, so each
                    // rep still applies its own ignores.
                    excluded = IsNpc(body) || IsRepOwned(body) || IsLocalPlayer(body);
                    skipCache[bodyId] = excluded;
                }
                state.handled.Add(bodyId);

                if (excluded)
                    continue;

                // With the master switch off, only platforms and buttons are ignored.
                if (enabled || IsPlatform(body) || IsButton(body))
                    IgnoreSolid(rep, body);
            }
        }

        private static void IgnoreSolid(PlayerRepresentation rep, Rigidbody body)
        {
            Collider[] bodyColliders;
            try
            {
                // Collects colliders on child objects too, since a compound prop spreads its
                // colliders across them.
                bodyColliders = body.GetComponentsInChildren<Collider>();
            }
            catch
            {
                return;
            }

            Collider[] repColliders = rep.colliders;
            if (bodyColliders == null || repColliders == null)
                return;

            for (int b = 0; b < bodyColliders.Length; b++)
            {
                Collider bodyCollider = bodyColliders[b];
                try
                {
                    // Triggers already sense nothing physical; ignoring them would
                    // break prize hooks and pickups for both sides.
                    if (bodyCollider == null || bodyCollider.isTrigger || !bodyCollider.enabled)
                        continue;
                }
                catch
                {
                    continue;
                }

                for (int r = 0; r < repColliders.Length; r++)
                {
                    Collider repCollider = repColliders[r];
                    try
                    {
                        // Inactive or disabled rep colliders are skipped; they are caught again on
                        // the periodic repair.
                        if (repCollider != null && !repCollider.isTrigger
                            && repCollider.enabled
                            && repCollider.gameObject.activeInHierarchy)
                            Physics.IgnoreCollision(repCollider, bodyCollider, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>Whether a body belongs to a button toggle; cached per body.</summary>
        private static bool IsButton(Rigidbody body)
        {
            int key = body.GetInstanceID();
            bool result;
            if (buttonCache.TryGetValue(key, out result))
                return result;
            try
            {
                // A button part anywhere under a ButtonToggle is treated as a button, so reps
                // cannot press it by touch.
                result = body.GetComponentInParent<StressLevelZero.Interaction.ButtonToggle>() != null;
            }
            catch
            {
                result = false;
            }
            buttonCache[key] = result;
            return result;
        }

        /// <summary>
        /// Whether a body is a platform: kinematic, or held to the world by a
        /// sliding joint or a fixed joint to a kinematic body. Cached per body.
        /// </summary>
        public static bool IsPlatform(Rigidbody body)
        {
            int key = body.GetInstanceID();
            bool result;
            if (platformCache.TryGetValue(key, out result))
                return result;
            result = false;
            try
            {
                // The sliding-only mode is narrower than IsHeldToWorld: with a kinematic or
                // missing connected body, only a sliding joint or a fixed joint to a kinematic
                // body counts.
                result = HeldToWorld(body, 0, true);
            }
            catch
            {
                result = false;
            }
            platformCache[key] = result;
            return result;
        }

        /// <summary>Whether a body is kinematic or jointed, directly or through a chain, to the world.</summary>
        public static bool IsHeldToWorld(Rigidbody body)
        {
            try
            {
                return HeldToWorld(body, 0, false);
            }
            catch
            {
                return false;
            }
        }

        private static bool HeldToWorld(Rigidbody body, int depth, bool slidingOnly)
        {
            // A kinematic body is itself held, at any depth.
            if (body.isKinematic)
                return true;
            // The depth limit also stops cycles in a jointed chain, such as A to B and back to A.
            if (depth >= MaxChain)
                return false;

            foreach (Joint joint in body.GetComponents<Joint>())
            {
                if (joint == null)
                    continue;
                Rigidbody connected = joint.connectedBody;
                // A null connectedBody means the joint is anchored to the world itself.
                if (connected == null || connected.isKinematic)
                {
                    if (!slidingOnly || Slides(joint)
                        || (connected != null && joint.TryCast<FixedJoint>() != null))
                        return true;
                }
                else if (connected != body && !IsLocalPlayer(connected) && !IsNpc(connected)
                    && !IsRepOwned(connected) && HeldToWorld(connected, depth + 1, slidingOnly))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether a joint is a configurable joint free to move along any axis.</summary>
        private static bool Slides(Joint joint)
        {
            ConfigurableJoint configurable = joint.TryCast<ConfigurableJoint>();
            if (configurable == null)
                return false;
            // Angular freedom alone does not count; at least one linear axis must be unlocked.
            return configurable.xMotion != ConfigurableJointMotion.Locked
                || configurable.yMotion != ConfigurableJointMotion.Locked
                || configurable.zMotion != ConfigurableJointMotion.Locked;
        }

        private static bool IsNpc(Rigidbody body)
        {
            try
            {
                return body.GetComponentInParent<AIBrain>() != null
                    || body.GetComponentInParent<PuppetMaster>() != null
                    || PooleeSyncable.IsNpcBody(body.transform);
            }
            catch
            {
                return false;
            }
        }

        private static bool LocalRigReady()
        {
            try
            {
                RigManager rig = PlayerScripts.playerRig;
                return rig != null && rig.physicsRig != null && rig.gameObject.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsLocalPlayer(Rigidbody body)
        {
            try
            {
                RigManager rig = PlayerScripts.playerRig;
                if (rig != null && body.transform.IsChildOf(rig.transform))
                    return true;
                // A RigManager that belongs to a rep is not the local player.
                return body.GetComponentInParent<RigManager>() != null && !IsRepOwned(body);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsRepOwned(Rigidbody body)
        {
            try
            {
                Transform transform = body.transform;
                // The name prefix is checked first, before the loop over every rep.
                if (transform.root != null && transform.root.name.StartsWith("PlayerRep."))
                    return true;
                foreach (PlayerRepresentation rep in PlayerRepresentation.representations.Values)
                {
                    if (rep != null && rep.repRoot != null && transform.IsChildOf(rep.repRoot))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        // Per body, decided once.
        private static readonly Dictionary<int, bool> buttonCache = new Dictionary<int, bool>();
        // Per-scan classification bound; bodies are classified once and then
        // served from the caches.
        private const int ClassifyPerScan = 32;
        /// <summary>
        /// Reset to 32 at every Tick and shared across all reps and both scan centres.
        /// </summary>
        private static int classifyBudget;

        // A scan's hard stop: 4 ms.
        private static long scanStart;
        /// <summary>
        /// Converts 4 ms into Stopwatch ticks; with a 10 MHz frequency that is 40000 ticks.
        /// </summary>
        private static readonly long scanBudgetTicks =
            System.Diagnostics.Stopwatch.Frequency * 4 / 1000;

        private static readonly Dictionary<int, bool> platformCache = new Dictionary<int, bool>();
        // Whether a body is excluded from the guard, cached by body instance.
        private static readonly Dictionary<int, bool> skipCache = new Dictionary<int, bool>();

        /// <summary>
        /// Overlap results; extra results beyond the cap drop silently.
        /// </summary>
        private static readonly Il2CppReferenceArray<Collider> overlapBuffer =
            new Il2CppReferenceArray<Collider>(128);
    }
}
