/*
 * Lets scene zones react to remote players as if they were present. Every 0.25 s in a lobby, each
 * remote player gets a Presence that holds a hidden probe at the player's root and the zones the
 * player counts as inside. Update tests the root and a point 0.9 units above it against each
 * zone's box collider. Entering needs either point within 0.3 units of the box, and leaving needs
 * both points beyond 1.5 units for at least 1 s. Enter registers the probe through
 * ZoneTrackingUtilities and the static triggered list. Verify calls the zone's own OnTriggerEnter
 * 1.2 s later if the zone is still not enabled, and Exit undoes whichever path was used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Patching;
using Entanglement.Representation;
using Zone = StressLevelZero.Zones.SceneZone;

namespace Entanglement.Objects
{
    public static class RemoteZonePresence
    {
        private class Presence
        {
            /// <summary>
            /// Moved to the player's root on every update. Its sphere is disabled and its body
            /// ignores collisions, so zones only see the collider when it is passed to them in
            /// calls.
            /// </summary>
            public GameObject probe;
            public Collider collider;
            public readonly Dictionary<int, Zone> inside = new Dictionary<int, Zone>();
            /// <summary>
            /// Time a zone was first found beyond the exit margin, used to hold off leaving for
            /// ExitDwell seconds.
            /// </summary>
            public readonly Dictionary<int, float> outsideSince = new Dictionary<int, float>();
            /// <summary>
            /// Time after which Verify checks whether an entered zone turned on.
            /// </summary>
            public readonly Dictionary<int, float> verifyAt = new Dictionary<int, float>();
            /// <summary>
            /// Zones entered through their own OnTriggerEnter, which must therefore be left through
            /// OnTriggerExit.
            /// </summary>
            public readonly HashSet<int> viaGame = new HashSet<int>();
        }

        const float tickInterval = 0.25f;
        const float zoneRescan = 10f;
        const float BodyHeight = 0.9f;
        /// <summary>
        /// The gap between the 0.3 entry margin and the 1.5 exit margin keeps a player standing at
        /// a zone edge from flickering in and out.
        /// </summary>
        const float EnterMargin = 0.3f;
        const float ExitMargin = 1.5f;
        const float ExitDwell = 1f;
        const float VerifyDelay = 1.2f;

        public static bool enabled = true;

        static readonly Dictionary<long, Presence> players = new Dictionary<long, Presence>();
        static Zone[] zones;
        static float nextZoneScan;
        static float nextTick;
        /// <summary>
        /// -1 means not looked up yet; PlayerLayer caches the result here.
        /// </summary>
        static int playerLayer = -1;

        public static void OnSceneCleanup()
        {
            foreach (Presence presence in players.Values)
            {
                try { if (presence.probe) UnityEngine.Object.Destroy(presence.probe); }
                catch { }
            }
            players.Clear();
            zones = null;
            nextZoneScan = 0f;
            // Resetting the layer makes the next scene look it up again from the new rig.
            playerLayer = -1;
        }

        public static void Tick()
        {
            if (!enabled || !SteamIntegration.hasLobby) return;
            if (Time.time < nextTick) return;
            nextTick = Time.time + tickInterval;
            // With no remote players and no presences left to clean up, the zone search is skipped
            // entirely.
            if (PlayerRepresentation.RemoteCount == 0 && players.Count == 0) return;

            // Refreshed at most every 10 s, so a zone that appears later is missed until the next
            // scan.
            if (zones == null || Time.time >= nextZoneScan)
            {
                nextZoneScan = Time.time + zoneRescan;
                try { zones = UnityEngine.Object.FindObjectsOfType<Zone>(); }
                catch { zones = null; }
            }
            if (zones == null || zones.Length == 0) return;

            foreach (KeyValuePair<long, PlayerRepresentation> entry in PlayerRepresentation.Remotes())
            {
                try { Update(entry.Key, entry.Value); }
                catch (Exception e) { NpcTrace.Log($"zone probe for {entry.Key} failed: {e.Message}"); }
            }
            // Runs only when there are more presences than remote players. IDs are collected
            // first, because Remove changes the dictionary.
            if (players.Count > PlayerRepresentation.RemoteCount)
            {
                List<long> gone = new List<long>();
                foreach (long id in players.Keys)
                {
                    if (!PlayerRepresentation.IsRemote(id)) gone.Add(id);
                }
                for (int i = 0; i < gone.Count; i++) Remove(gone[i]);
            }
        }

        /// <summary>
        /// Order matters: exits are resolved first, then due verifications, then new entries. A
        /// zone entered this tick therefore waits at least VerifyDelay before Verify looks at it.
        /// </summary>
        static void Update(long playerId, PlayerRepresentation rep)
        {
            if (rep == null || rep.repRoot == null) return;
            Presence presence = GetPresence(playerId);
            if (presence == null) return;

            Vector3 root = rep.repRoot.position;
            Vector3 chest = root + Vector3.up * BodyHeight;
            presence.probe.transform.position = root;
            float now = Time.time;

            List<int> left = null;
            foreach (KeyValuePair<int, Zone> entry in presence.inside)
            {
                bool stillThere;
                try { stillThere = (entry.Value && (Contains(entry.Value, chest, ExitMargin)
                    || Contains(entry.Value, root, ExitMargin))); }
                catch { stillThere = false; }

                if (stillThere)
                {
                    presence.outsideSince.Remove(entry.Key);
                    continue;
                }
                float since;
                // The first tick outside only starts the timer, so with 0.25 s ticks a live zone
                // is left after about 1 s to 1.25 s. A destroyed zone skips the dwell once its
                // timer exists.
                if (!presence.outsideSince.TryGetValue(entry.Key, out since))
                {
                    presence.outsideSince[entry.Key] = now;
                    continue;
                }
                bool dead;
                try { dead = !entry.Value; } catch { dead = true; }
                if (!dead && now - since < ExitDwell) continue;
                if (left == null) left = new List<int>();
                left.Add(entry.Key);
            }
            // Removal happens after the foreach, since the dictionary can't change while it is
            // being enumerated.
            if (left != null)
            {
                for (int i = 0; i < left.Count; i++)
                {
                    Zone zone = presence.inside[left[i]];
                    presence.inside.Remove(left[i]);
                    presence.outsideSince.Remove(left[i]);
                    bool alive;
                    try { alive = (bool)zone; } catch { alive = false; }
                    // Destroyed zones are dropped silently with no Exit call.
                    if (alive) Exit(zone, presence, playerId);
                }
            }

            Verify(presence, playerId);

            for (int i = 0; i < zones.Length; i++)
            {
                Zone zone = zones[i];
                int zoneId;
                try
                {
                    if (!zone) continue;
                    zoneId = zone.GetInstanceID();
                    if (presence.inside.ContainsKey(zoneId))
                    {
                        // Refreshes the stored reference for a zone already listed; entering it
                        // again is not tested.
                        presence.inside[zoneId] = zone;
                        continue;
                    }
                    if (!Contains(zone, chest, EnterMargin) && !Contains(zone, root, EnterMargin)) continue;
                }
                catch { continue; }

                // Reached only when the try block neither threw nor continued, so zoneId is always
                // set here.
                presence.inside[zoneId] = zone;
                presence.outsideSince.Remove(zoneId);
                Enter(zone, presence, playerId);
            }
        }

        /// <summary>
        /// Moves the point into the box's local space relative to its center, so rotation is
        /// handled. The world margin is then divided by each axis's scale. Example: with size x 4
        /// and lossyScale x 2, the local half is 2 and a 0.3 margin adds 0.15, so |local.x| must be
        /// at most 2.15.
        /// </summary>
        static bool Contains(Zone zone, Vector3 point, float margin)
        {
            BoxCollider box = zone.boxCollider;
            if (!box) return false;
            Transform at = box.transform;
            Vector3 local = at.InverseTransformPoint(point) - box.center;
            Vector3 half = box.size * 0.5f;
            Vector3 scale = at.lossyScale;
            return Mathf.Abs(local.x) <= half.x + Grow(margin, scale.x)
                && Mathf.Abs(local.y) <= half.y + Grow(margin, scale.y)
                && Mathf.Abs(local.z) <= half.z + Grow(margin, scale.z);
        }

        static float Grow(float margin, float scale)
        {
            scale = Mathf.Abs(scale);
            // A near-zero scale gives no margin and avoids dividing by zero.
            if (scale <= 0.0001f) return 0f;
            return margin / scale;
        }

        static void Enter(Zone zone, Presence presence, long playerId)
        {
            try
            {
                int id = zone.GetInstanceID();
                ZoneTrackingUtilities.ProbeEntered(zone, presence.collider);
                Il2CppSystem.Collections.Generic.List<Zone> triggered = Zone._triggeredZones;
                // The zone is added to the static triggered list only once, and the change flag is
                // raised only when it is actually added.
                if (triggered != null && !triggered.Contains(zone))
                {
                    triggered.Add(zone);
                    Zone._hasZonesChanged = true;
                }
                presence.verifyAt[id] = Time.time + VerifyDelay;
                NpcTrace.Log($"zone {zone.name} entered by {playerId} (listed, on={zone._isZoneEnabled})");
            }
            catch (Exception e) { NpcTrace.Log($"zone {zone.name} enter for {playerId} failed: {e.Message}"); }
        }

        /// <summary>
        /// A zone entered through the game's own call is left through OnTriggerExit with forcing
        /// off. Otherwise the probe is unregistered, and the zone leaves the triggered list only
        /// when both LocalCount and ProbeCount report zero.
        /// </summary>
        static void Exit(Zone zone, Presence presence, long playerId)
        {
            try
            {
                int id = zone.GetInstanceID();
                presence.verifyAt.Remove(id);
                if (presence.viaGame.Remove(id))
                {
                    ZoneTrackingUtilities.forcing = false;
                    zone.OnTriggerExit(presence.collider);
                }
                else
                {
                    ZoneTrackingUtilities.ProbeLeft(zone, presence.collider);
                    if (ZoneTrackingUtilities.LocalCount(zone) == 0
                        && ZoneTrackingUtilities.ProbeCount(zone) == 0)
                    {
                        Il2CppSystem.Collections.Generic.List<Zone> triggered = Zone._triggeredZones;
                        if (triggered != null && triggered.Contains(zone))
                        {
                            triggered.Remove(zone);
                            Zone._hasZonesChanged = true;
                        }
                    }
                }
                NpcTrace.Log($"zone {zone.name} left by {playerId} (on={zone._isZoneEnabled})");
            }
            catch (Exception e) { NpcTrace.Log($"zone {zone.name} exit for {playerId} failed: {e.Message}"); }
        }

        static void Verify(Presence presence, long playerId)
        {
            if (presence.verifyAt.Count == 0) return;
            List<int> due = null;
            foreach (KeyValuePair<int, float> entry in presence.verifyAt)
            {
                // Due entries are gathered first and removed below, so each zone is verified once
                // per entry.
                if (Time.time < entry.Value) continue;
                if (due == null) due = new List<int>();
                due.Add(entry.Key);
            }
            if (due == null) return;
            for (int i = 0; i < due.Count; i++)
            {
                int id = due[i];
                presence.verifyAt.Remove(id);
                Zone zone;
                // Skipped if the player already left the zone; an enabled zone needs nothing more.
                if (!presence.inside.TryGetValue(id, out zone)) continue;
                try
                {
                    if (!zone || zone.IsEnabled) continue;
                    ZoneTrackingUtilities.forcing = true;
                    try { zone.OnTriggerEnter(presence.collider); }
                    finally { ZoneTrackingUtilities.forcing = false; }
                    presence.viaGame.Add(id);
                    LocalZoneWatch.GiveBackPrimary();
                    NpcTrace.Log($"zone {zone.name} needed its own enter for {playerId} (on={zone._isZoneEnabled})");
                }
                catch (Exception e) { NpcTrace.Log($"zone verify for {playerId} failed: {e.Message}"); }
            }
        }

        /// <summary>
        /// The player is dropped from players before the exits run. Each zone still counted as
        /// inside gets an Exit, and then the probe is destroyed.
        /// </summary>
        static void Remove(long playerId)
        {
            Presence presence;
            if (!players.TryGetValue(playerId, out presence)) return;
            players.Remove(playerId);
            foreach (Zone zone in new List<Zone>(presence.inside.Values))
            {
                try { if (zone) Exit(zone, presence, playerId); }
                catch { }
            }
            try { if (presence.probe) UnityEngine.Object.Destroy(presence.probe); }
            catch { }
        }

        static Presence GetPresence(long playerId)
        {
            Presence presence;
            // A presence whose probe was destroyed is replaced by a new one, and its old zone list
            // is dropped without Exit calls.
            if (players.TryGetValue(playerId, out presence) && presence.probe) return presence;
            int layer = PlayerLayer();
            // Stays null while no rig exists, so the player is retried on a later tick.
            if (layer < 0) return null;

            GameObject probe = new GameObject("ZoneProbe." + playerId);
            probe.layer = layer;
            // The layer and tag match the local player's collider that PlayerLayer found.
            probe.tag = "Player";
            Rigidbody body = probe.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = false;
            SphereCollider collider = probe.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = EnterMargin;
            collider.enabled = false;

            presence = new Presence { probe = probe, collider = collider };
            players[playerId] = presence;
            return presence;
        }

        /// <summary>
        /// Takes the layer of the first collider under the rig tagged Player. Without a rig it
        /// returns -1 uncached. If no collider is tagged, it warns and caches layer 0, so the
        /// warning appears once per scene.
        /// </summary>
        static int PlayerLayer()
        {
            if (playerLayer >= 0) return playerLayer;
            try
            {
                if (!PlayerScripts.playerRig) return -1;
                Collider[] colliders = PlayerScripts.playerRig.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (!colliders[i] || !colliders[i].CompareTag("Player")) continue;
                    playerLayer = colliders[i].gameObject.layer;
                    NpcTrace.Log($"zone probes use layer {playerLayer} from {colliders[i].name}");
                    return playerLayer;
                }
            }
            catch { }
            EntangleLogger.Warn("[ZoneProbe] The local player has no collider tagged Player, so remote players can't wake zones.");
            playerLayer = 0;
            return playerLayer;
        }
    }
}
