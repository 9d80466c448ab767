using System;
using System.Collections;
using System.Collections.Generic;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Representation;
using MelonLoader;
using UnityEngine;

namespace Entanglement.Objects
{
    // Large props that nobody has synced yet are adopted by the host: it
    // creates a sync for them under its own id and broadcasts one create
    // message, so every player sees the same prop move.
    //
    // There are two ways in. On scene entry the host runs one strict sweep of
    // the scene. After that it runs a periodic sweep that only looks at moving
    // bodies, which catches a prop that was pushed or hit without being
    // grabbed.
    //
    // The rule stays narrow. A sweep only adopts something that is plausibly a
    // prop. It skips anything already registered, synced, blacklisted, held to
    // the world, debris, part of a rig or part of an NPC.
    public static class LargePropSync
    {
        // Automatic adoption is bounded per scene. Once the budget is spent the
        // host stops adopting props on its own.
        private const int MaxAutoRegistered = 24;
        /// <summary>
        /// Counts adoptions made by the sweeps in this scene; it is reset only by OnSceneCleanup,
        /// so the budget of 24 holds across every sweep until the scene changes.
        /// </summary>
        private static int autoRegistered = 0;
        private static bool warnedBudget = false;

        /// <summary>
        /// Resets all sweep state, including an unfinished snapshot, so no Rigidbody from the old
        /// scene is examined after a map change.
        /// </summary>
        public static void OnSceneCleanup()
        {
            registered.Clear();
            nextScan = 0;
            pending = null;
            pendingIndex = 0;
            autoRegistered = 0;
            warnedBudget = false;
        }

        /// <summary>Host: starts the scene-entry sweep.</summary>
        public static void OnSceneReady()
        {
            if (!SteamIntegration.hasLobby || !Node.isServer)
                return;
            // The sweep runs as a coroutine so it can wait a few frames before it scans.
            MelonCoroutines.Start(CoRegister());
        }

        // A body counts as large if it is heavy enough or big enough.
        private const float MinMass = 4f;
        private const float MinScale = 1.15f;

        // The sweep is sliced, so its work is spread over several frames.
        private const float ScanInterval = 10f;       // seconds between sweeps
        /// <summary>
        /// A snapshot of 1000 bodies takes 8 ticks at 128 per slice, the last slice holding 104.
        /// </summary>
        private const int BodiesPerSlice = 128;       // bodies examined per frame

        private static float nextScan = 0f;

        // An in-flight sweep, resumed a slice per tick. Null when idle.
        private static Rigidbody[] pending = null;
        private static int pendingIndex = 0;
        private static bool pendingMovingOnly = false;
        private static bool pendingStrict = false;

        /// <summary>
        /// Called once per host Update. It continues a pending sweep by one
        /// slice, or starts a new sweep of moving bodies once the interval has
        /// passed.
        /// </summary>
        public static void Tick()
        {
            if (!SteamIntegration.hasLobby || !Node.isServer)
                return;
            // With no remote players there is nobody to sync to, so no sweep runs and none is
            // started.
            if (PlayerRepresentation.RemoteCount == 0)
                return;

            // A running sweep is always finished before the interval clock is consulted; the next
            // sweep is timed from when the previous one started, not from when it ended.
            if (pending != null)
            {
                StepScan();
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Real time is used, so the interval keeps running while the game's time scale is
            // changed.
            if (now < nextScan) return;
            nextScan = now + ScanInterval;

            // The periodic sweep is moving-only and loose; only CoRegister runs a strict sweep.
            BeginScan(true, false);
        }

        /// <summary>Starts a sweep; a no-op once the budget is spent.</summary>
        private static void BeginScan(bool movingOnly, bool strict)
        {
            // Once the budget is spent no snapshot is even taken, which keeps the per-scene cost
            // at zero afterwards.
            if (autoRegistered >= MaxAutoRegistered)
            {
                pending = null;
                return;
            }
            try
            {
                // The snapshot is fixed when the sweep starts; bodies spawned later wait for a
                // later sweep, and bodies destroyed meanwhile come back as null and are rejected
                // by IsCandidate.
                pending = GameObject.FindObjectsOfType<Rigidbody>();
            }
            catch
            {
                // A failed lookup leaves the state idle, so Tick simply tries again after the next
                // interval.
                pending = null;
            }
            pendingIndex = 0;
            pendingMovingOnly = movingOnly;
            pendingStrict = strict;
        }

        /// <summary>Examines one slice of the pending sweep's snapshot.</summary>
        private static void StepScan()
        {
            if (pending == null) return;

            int end = pendingIndex + BodiesPerSlice;
            if (end > pending.Length) end = pending.Length;

            // pendingIndex is a field, so the loop resumes where the previous slice stopped.
            for (; pendingIndex < end; pendingIndex++)
            {
                Rigidbody rb;
                try { rb = pending[pendingIndex]; }
                catch { continue; }

                try
                {
                    // Any exception on one body is swallowed so a single bad object cannot end the
                    // whole sweep.
                    if (!IsCandidate(rb, pendingMovingOnly, pendingStrict)) continue;
                    TryRegister(rb);
                }
                catch { }

                // The budget is checked after every body, so a sweep stops mid-slice the moment
                // the 24th prop is adopted.
                if (autoRegistered >= MaxAutoRegistered)
                {
                    pending = null;
                    return;
                }
            }

            if (pendingIndex >= pending.Length)
                pending = null;
        }

        /// <summary>
        /// The scene-entry sweep, run as a coroutine. A few frames let the
        /// scene settle first, and the whole scan uses the strict rule.
        /// </summary>
        private static IEnumerator CoRegister()
        {
            // Waits 8 frames so objects placed during scene load exist and have settled before the
            // snapshot.
            for (int i = 0; i < 8; i++)
                yield return null;
            // Lobby or host status may have changed during the wait.
            if (!SteamIntegration.hasLobby || !Node.isServer)
                yield break;

            ScanAndRegister(false, true);
            EntangleLogger.Debug("[LargeProp] Scene sweep adopted " + autoRegistered + " prop(s); "
                + ObjectSync.syncedObjects.Count + " synced object(s) total.", System.ConsoleColor.White);
        }

        /// <summary>Runs one sweep to completion, synchronously.</summary>
        private static void ScanAndRegister(bool movingOnly, bool strict)
        {
            // Drains every slice in one frame; the strict sweep runs only once per scene, so its
            // cost is paid up front.
            BeginScan(movingOnly, strict);
            while (pending != null) StepScan();
        }

        // What "plausibly a prop" means:
        //
        //   - a non-kinematic rigidbody whose mass, size or name reads as a prop;
        //   - not already registered, not already a synced object;
        //   - not blacklisted, not held to the world, not debris;
        //   - not part of a rig or an NPC.
        //
        // Strict mode (the scene sweep) demands more than loose mode (the
        // periodic sweep of moving bodies).
        private static bool IsCandidate(Rigidbody rb, bool movingOnly, bool strict)
        {
            if (rb == null || rb.isKinematic) return false;
            // The threshold is squared: 0.04 means 0.2 units per second linear, or 0.2 radians per
            // second angular. Both must be below it for a body to count as still.
            if (movingOnly
                && rb.velocity.sqrMagnitude < 0.04f
                && rb.angularVelocity.sqrMagnitude < 0.04f)
                return false;

            float mass = rb.mass;
            Vector3 scale = rb.transform.lossyScale;
            float maxScale = Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
            // For example, a 3 kg body with lossy scale (1.2, 0.5, 0.5) counts as large by size
            // alone.
            bool looksLarge = mass >= MinMass || maxScale >= MinScale;

            GameObject go = rb.gameObject;
            if (go == null) return false;

            // Sized like a prop, or named like one.
            bool namedIt = NameHit(go.name);
            if (!looksLarge && !namedIt)
                return false;

            // This skips bodies already adopted by any sweep in this scene, including ones
            // TryRegister counted but did not sync.
            if (registered.Contains(go.GetInstanceID()))
                return false;
            if (ObjectBlacklist.IsBlacklisted(go))
                return false;

            // A body that already has a transform sync is owned by the normal grab path and must
            // not get a second create message.
            if (TransformSyncable.cache.Get(go) != null)
                return false;

            // Jointed to the world: a door, lever or hinged panel is not a loose prop.
            try
            {
                if (RepCollisionGuard.IsHeldToWorld(rb)) return false;
            }
            catch { }
            if (SpawnManager.IsDebris(rb.transform)) return false;

            // Rig and AI guards. These parts are not props; do not relay them.
            try
            {
                if (go.GetComponentInParent<StressLevelZero.Rig.RigManager>() != null) return false;
                if (go.GetComponentInParent<StressLevelZero.VRMK.PhysBody>() != null) return false;
            }
            catch { }
            try
            {
                if (go.GetComponentInParent<StressLevelZero.AI.AIBrain>() != null) return false;
                if (go.GetComponentInParent<PuppetMasta.PuppetMaster>() != null) return false;
            }
            catch { }

            // The round look of a throwable: balls carry a SphereCollider.
            bool roundCollider = false;
            try { roundCollider = go.GetComponent<SphereCollider>() != null; }
            catch { }

            if (strict)
            {
                // Scene-entry sweep: conservative. A prop-like name has to be
                // backed by size or a sphere; otherwise only a very heavy, very
                // big body counts.
                if (namedIt && (looksLarge || roundCollider)) return true;
                // Without a prop name, the strict sweep needs both at least 50 mass and a largest
                // scale of 2.
                if (mass >= 50f && maxScale >= 2f) return true;
                return false;
            }

            // Loose mode: only moving bodies reach this point.
            if (namedIt && (looksLarge || roundCollider)) return true;
            if (roundCollider && looksLarge) return true;
            // Loose thresholds are lower than strict ones, since movement already suggests a loose
            // prop.
            if (mass >= 20f && maxScale >= 1.5f) return true;
            return false;
        }

        /// <summary>Whether a name reads as a thrown prop.</summary>
        private static bool NameHit(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            // Plain substring matching: any name that contains one of these words counts, as does
            // a longer word that contains one.
            return name.IndexOf("ball", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("soccer", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("sphere", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("orb", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("massive", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Host: creates a sync for a prop and broadcasts it to everyone.</summary>
        private static void TryRegister(Rigidbody rb)
        {
            if (rb == null || !Node.isServer || Node.activeNode == null)
                return;

            GameObject go = rb.gameObject;
            if (go == null) return;

            // Guards callers other than StepScan as well; the warning is logged once per scene.
            if (autoRegistered >= MaxAutoRegistered)
            {
                if (!warnedBudget)
                {
                    warnedBudget = true;
                    EntangleLogger.Warn("[LargeProp] Hit the " + MaxAutoRegistered
                        + " auto-synced prop budget for this scene; ignoring the rest. Grabbing or hitting a prop still syncs it normally.");
                }
                return;
            }

            int key = go.GetInstanceID();
            // Add returns false for a duplicate, so the same object is never announced twice.
            if (!registered.Add(key))
                return;

            if (TransformSyncable.cache.Get(go) != null)
                return;

            // The budget is charged before the sync is created, so an exception below still uses
            // up a slot.
            autoRegistered++;

            // A pooled prop is found by its poolee's name; no spawn data is sent.
            string pooleeName = null;
            short spawnIndex = -1;
            float spawnTime = -1f;
            try
            {
                StressLevelZero.Pool.Poolee poolee = go.GetComponentInParent<StressLevelZero.Pool.Poolee>();
                if (poolee != null && poolee.gameObject != null)
                    pooleeName = poolee.gameObject.name;
            }
            catch { }

            // The sync is created locally first, then the same objectId is broadcast so clients
            // attach to the same prop.
            ushort objectId = ObjectSync.GetNextObjectId();
            TransformSyncable.CreateSync(SteamIntegration.currentUserId, rb, objectId);
            TransformCreateMessageData createMessageData = new TransformCreateMessageData()
            {
                ownerId = SteamIntegration.currentUserId,
                objectId = objectId,
                callbackIndex = 0, // nothing waits for this one
                objectPath = rb.transform.GetFullPath(pooleeName),
                spawnIndex = spawnIndex,
                spawnTime = spawnTime,
                enqueueOwner = false,
            };
            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.TransformCreate, createMessageData);
            if (message != null)
                Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, message.GetBytes());
        }

        /// <summary>
        /// Holds GetInstanceID values. These are valid only within one scene's lifetime, which is
        /// why OnSceneCleanup clears them.
        /// </summary>
        private static readonly HashSet<int> registered = new HashSet<int>();
    }
}
