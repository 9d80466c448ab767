/*
 * Stops the local player from grabbing grips that a remote player is using on a synced object, and
 * hands them back once that stops. Every 0.1 s in a lobby, Tick rebuilds wanted from every
 * syncable with an owner other than the local user. A wanted grip is the gun's trigger grip, plus,
 * for each such owner's two tracked hand transforms, the nearest grip within 0.15 units. Grips
 * that a local hand currently holds are never wanted. Apply compares wanted with switchedOff,
 * re-enabling grips that are no longer wanted and disabling new ones. Outside a lobby, wanted is
 * emptied so that every grip this class disabled is re-enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Representation;
using Grip = StressLevelZero.Interaction.Grip;

namespace Entanglement.Objects
{
    public static class HeldGripGuard
    {
        /// <summary>
        /// Grips this class disabled, by grip instance ID; Apply re-enables only grips listed here.
        /// </summary>
        static readonly Dictionary<int, Grip> switchedOff = new Dictionary<int, Grip>();
        static readonly Dictionary<int, Grip> wanted = new Dictionary<int, Grip>();
        static readonly HashSet<int> heldHere = new HashSet<int>();
        /// <summary>
        /// Grips per TransformSyncable instance ID, with magazine grips left out. Empty results are
        /// cached too, and the whole cache is dropped above 256 entries.
        /// </summary>
        static readonly Dictionary<int, Grip[]> gripsOf = new Dictionary<int, Grip[]>();
        /// <summary>
        /// Collects keys first, because switchedOff can't be changed while it is being enumerated.
        /// </summary>
        static readonly List<int> scratch = new List<int>();

        const float Interval = 0.1f;
        const float HandReach = 0.15f;

        static float next;

        public static void OnSceneCleanup()
        {
            switchedOff.Clear();
            wanted.Clear();
            gripsOf.Clear();
            // Zero lets the next Tick run at once instead of waiting out the interval.
            next = 0f;
        }

        public static void Tick()
        {
            if (!SteamIntegration.hasLobby)
            {
                // An empty wanted makes Apply re-enable and forget every entry, so this branch
                // runs once after leaving a lobby.
                if (switchedOff.Count > 0) { wanted.Clear(); Apply(); }
                return;
            }
            if (Time.time < next) return;
            next = Time.time + Interval;
            wanted.Clear();
            // Must come before Consider, because Want checks heldHere.
            NoteHeldHere();
            long me = SteamIntegration.currentUserId;
            foreach (Syncable syncable in ObjectSync.syncedObjects.Values)
            {
                if (syncable == null || syncable.ownerQueue.Count == 0) continue;
                try { Consider(syncable, me); }
                catch { }
            }
            Apply();
            if (gripsOf.Count > 256) gripsOf.Clear();
        }

        /// <summary>
        /// Returns early unless the owner queue holds an ID other than me. The gun's trigger grip
        /// is wanted even when the grip cache is empty. Owners that are missing, null or parked are
        /// skipped, and repTransforms indexes 1 and 2 are passed as hands.
        /// </summary>
        static void Consider(Syncable syncable, long me)
        {
            if (!syncable) return;
            List<long> queue = syncable.ownerQueue;
            bool someoneElse = false;
            for (int i = 0; i < queue.Count; i++)
            {
                if (queue[i] != me) { someoneElse = true; break; }
            }
            if (!someoneElse) return;

            TransformSyncable body = syncable.TryCast<TransformSyncable>();
            if (!body) return;
            Grip[] grips = GripsOf(body);

            StressLevelZero.Props.Weapons.Gun gun = body._CachedGun;
            if (gun)
            {
                Grip trigger = gun.triggerGrip;
                if (trigger) Want(trigger);
            }
            if (grips.Length == 0) return;

            for (int i = 0; i < queue.Count; i++)
            {
                long playerId = queue[i];
                if (playerId == me) continue;
                PlayerRepresentation rep;
                if (!PlayerRepresentation.representations.TryGetValue(playerId, out rep)) continue;
                if (rep == null || rep.Parked) continue;
                WantNearest(grips, rep.repTransforms[1]);
                WantNearest(grips, rep.repTransforms[2]);
            }
        }

        /// <summary>
        /// Includes inactive children. Grips whose parents include a Magazine are dropped, and a
        /// failed search caches whatever was found before the exception.
        /// </summary>
        static Grip[] GripsOf(TransformSyncable body)
        {
            int key = body.GetInstanceID();
            Grip[] cached;
            if (gripsOf.TryGetValue(key, out cached)) return cached;
            List<Grip> found = new List<Grip>();
            try
            {
                Grip[] all = body.GetComponentsInChildren<Grip>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (!all[i]) continue;
                    if (all[i].GetComponentInParent<StressLevelZero.Props.Weapons.Magazine>()) continue;
                    found.Add(all[i]);
                }
            }
            catch { }
            cached = found.ToArray();
            gripsOf[key] = cached;
            return cached;
        }

        /// <summary>
        /// Picks the closest grip within 0.15 units, and a later grip at an equal distance wins.
        /// Example: with grips 0.1 and 0.05 away, the first gives 0.01 ≤ 0.0225 and becomes best,
        /// then 0.0025 replaces it.
        /// </summary>
        static void WantNearest(Grip[] grips, Transform hand)
        {
            if (!hand) return;
            Vector3 pos = hand.position;
            Grip nearest = null;
            float best = HandReach * HandReach;
            for (int i = 0; i < grips.Length; i++)
            {
                Grip grip = grips[i];
                if (!grip) continue;
                float d = (grip.transform.position - pos).sqrMagnitude;
                if (d <= best) { best = d; nearest = grip; }
            }
            if (nearest) Want(nearest);
        }

        /// <summary>
        /// A grip held by a local hand is never wanted, so Apply re-enables it if this class had
        /// switched it off.
        /// </summary>
        static void Want(Grip grip)
        {
            int key = grip.GetInstanceID();
            if (heldHere.Contains(key)) return;
            wanted[key] = grip;
        }

        static void NoteHeldHere()
        {
            heldHere.Clear();
            NoteHeld(PlayerScripts.playerLeftHand);
            NoteHeld(PlayerScripts.playerRightHand);
        }

        static void NoteHeld(StressLevelZero.Interaction.Hand hand)
        {
            try
            {
                if (!hand || !hand.m_CurrentAttachedObject) return;
                Grip grip = Grip.Cache.Get(hand.m_CurrentAttachedObject);
                if (grip) heldHere.Add(grip.GetInstanceID());
            }
            catch { }
        }

        /// <summary>
        /// Release runs first, then disabling. A wanted grip that is already disabled by something
        /// else is not recorded, so this class never re-enables it. A grip enters switchedOff only
        /// after DisableInteraction returns without throwing.
        /// </summary>
        static void Apply()
        {
            scratch.Clear();
            foreach (KeyValuePair<int, Grip> pair in switchedOff)
            {
                if (wanted.ContainsKey(pair.Key)) continue;
                scratch.Add(pair.Key);
            }
            for (int i = 0; i < scratch.Count; i++)
            {
                Grip grip = switchedOff[scratch[i]];
                // Removed before re-enabling, so a destroyed or failing grip is still forgotten.
                switchedOff.Remove(scratch[i]);
                try
                {
                    if (grip && grip.isInteractionDisabled) grip.EnableInteraction();
                }
                catch { }
            }
            foreach (KeyValuePair<int, Grip> pair in wanted)
            {
                if (switchedOff.ContainsKey(pair.Key)) continue;
                Grip grip = pair.Value;
                try
                {
                    if (!grip || grip.isInteractionDisabled) continue;
                    grip.DisableInteraction();
                    switchedOff[pair.Key] = grip;
                }
                catch { }
            }
        }
    }
}
