/*
 * Tracks, per zone, which local player colliders and which probe colliders are inside, and uses
 * those counts to decide whether SceneZone's own enter and exit methods run. Colliders under a
 * remote PlayerRep root are kept out of SceneZone and PlayerTrigger entirely. Probes, whose roots
 * start with "ZoneProbe.", count as occupants. A probe entering an occupied zone does not rerun
 * its enter unless forcing is set. ZoneTrackingUtilities holds the shared state; the patches feed
 * it on each trigger enter and exit and read the counts back. OnSceneCleanup empties all of it and
 * clears forcing.
 */
using HarmonyLib;
using Entanglement.Network;
using StressLevelZero.Zones;
using UnityEngine;

using System.Collections.Generic;
using Entanglement.Extensions;
using Entanglement.Objects;


namespace Entanglement.Patching
{
    public static class ZoneTrackingUtilities
    {
        /// <summary>
        /// Each set holds collider instance IDs, so a collider that enters twice counts once. The
        /// zone keys use UnityComparer.
        /// </summary>
        private static Dictionary<SceneZone, HashSet<int>> localInside = new Dictionary<SceneZone, HashSet<int>>(new UnityComparer());
        private static Dictionary<SceneZone, HashSet<int>> probesInside = new Dictionary<SceneZone, HashSet<int>>(new UnityComparer());

        // Last local collider seen per zone, dropped once the zone empties.
        // List, not Dictionary: Unity's native equality/hash throws on
        // destroyed objects.
        private class LocalZone { public SceneZone zone; public int id; public Collider collider; }
        private static readonly List<LocalZone> localZones = new List<LocalZone>();

        /// <summary>
        /// While true, a probe entering a zone that is already occupied still runs the native
        /// enter.
        /// </summary>
        public static bool forcing;

        public static void OnSceneCleanup()
        {
            // If Clear throws, a new dictionary replaces the old one, so cleanup ends with empty
            // state either way.
            try { localInside.Clear(); } catch { localInside = new Dictionary<SceneZone, HashSet<int>>(new UnityComparer()); }
            try { probesInside.Clear(); } catch { probesInside = new Dictionary<SceneZone, HashSet<int>>(new UnityComparer()); }
            localZones.Clear();
            forcing = false;
        }

        private static void NoteLocal(SceneZone zone, Collider other, bool inside)
        {
            int zid;
            // A zone whose instance ID cannot be read is not recorded.
            try { zid = zone.GetInstanceID(); } catch { return; }

            // Removing every entry with this zone's ID before adding keeps at most one entry per
            // zone, holding the most recent local collider. A call with inside set to false only
            // removes the entry.
            for (int i = localZones.Count - 1; i >= 0; i--)
                if (localZones[i].id == zid) localZones.RemoveAt(i);

            if (inside) localZones.Add(new LocalZone { zone = zone, id = zid, collider = other });
        }

        public static List<KeyValuePair<SceneZone, Collider>> LocalZones()
        {
            // Returns a copy, so callers can go through it while triggers keep changing
            // localZones.
            var buf = new List<KeyValuePair<SceneZone, Collider>>(localZones.Count);
            for (int i = 0; i < localZones.Count; i++)
                buf.Add(new KeyValuePair<SceneZone, Collider>(localZones[i].zone, localZones[i].collider));
            return buf;
        }

        private static HashSet<int> Set(Dictionary<SceneZone, HashSet<int>> map, SceneZone zone)
        {
            // Creates an empty set the first time a zone is seen, so Add and Remove always have a
            // set to work on.
            if (!map.TryGetValue(zone, out var set))
            {
                set = new HashSet<int>();
                map[zone] = set;
            }
            return set;
        }

        public static int LocalCount(SceneZone zone) => localInside.TryGetValue(zone, out var s) ? s.Count : 0;
        public static int ProbeCount(SceneZone zone) => probesInside.TryGetValue(zone, out var s) ? s.Count : 0;

        public static void LocalEntered(SceneZone zone, Collider other)
        {
            Set(localInside, zone).Add(other.GetInstanceID());
            NoteLocal(zone, other, true);
        }

        public static void LocalLeft(SceneZone zone, Collider other)
        {
            var set = Set(localInside, zone);
            set.Remove(other.GetInstanceID());
            // The zone's remembered collider is dropped only when no local collider is left. With
            // two colliders inside and one leaving, the entry stays.
            if (set.Count == 0)
                NoteLocal(zone, other, false);
        }

        public static void ProbeEntered(SceneZone zone, Collider other)
        {
            Set(probesInside, zone).Add(other.GetInstanceID());
        }

        public static void ProbeLeft(SceneZone zone, Collider other)
        {
            Set(probesInside, zone).Remove(other.GetInstanceID());
        }

        // Remote proxies carry a rigidbody, which fires zone triggers locally;
        // left unfiltered one PlayerRep per other player inflates every zone count.
        public static bool IsRemoteRep(Collider other)
        {
            var root = other ? other.transform.root : null;
            return root && root.name.Contains("PlayerRep");
        }

        // Namespaced so no other mod's colliders can masquerade as a probe.
        public static bool IsProbe(Collider other)
        {
            var root = other ? other.transform.root : null;
            return root && root.name.StartsWith("ZoneProbe.");
        }
    }

    [HarmonyPatch(typeof(SceneZone), nameof(SceneZone.OnTriggerEnter))]
    public static class ZoneEnterPatch
    {
        public static bool Prefix(SceneZone __instance, Collider other)
        {
            if (!SteamIntegration.hasLobby)
                return true;

            try
            {
                // Returning false skips the game's OnTriggerEnter, so remote reps never enter
                // zones locally.
                if (ZoneTrackingUtilities.IsRemoteRep(other))
                    return false;

                if (ZoneTrackingUtilities.IsProbe(other))
                {
                    // Occupancy is read before this probe is added. With the local player already
                    // inside, wasOccupied is true and the native enter is skipped unless forcing
                    // is set.
                    var wasOccupied = ZoneTrackingUtilities.LocalCount(__instance) > 0
                        || ZoneTrackingUtilities.ProbeCount(__instance) > 0;

                    ZoneTrackingUtilities.ProbeEntered(__instance, other);

                    // Only a forced entry or the first occupant runs the native enter.
                    return ZoneTrackingUtilities.forcing || !wasOccupied;
                }

                // Only colliders tagged Player are counted locally. Other colliders go on to the
                // native method without being tracked.
                if (other.CompareTag("Player"))
                    ZoneTrackingUtilities.LocalEntered(__instance, other);
            }
            catch { }

            // Any exception above ends up here, so the native method runs.
            return true;
        }
    }

    [HarmonyPatch(typeof(SceneZone), nameof(SceneZone.OnTriggerExit))]
    public static class ZoneExitPatch
    {
        public static bool Prefix(SceneZone __instance, Collider other)
        {
            if (!SteamIntegration.hasLobby)
                return true;

            try
            {
                if (ZoneTrackingUtilities.IsRemoteRep(other))
                    return false;

                if (ZoneTrackingUtilities.IsProbe(other))
                {
                    ZoneTrackingUtilities.ProbeLeft(__instance, other);

                    // A probe leaving runs the native exit only when no local collider and no
                    // probe remain.
                    return ZoneTrackingUtilities.LocalCount(__instance) == 0
                        && ZoneTrackingUtilities.ProbeCount(__instance) == 0;
                }

                if (other.CompareTag("Player"))
                {
                    ZoneTrackingUtilities.LocalLeft(__instance, other);

                    // Keep the zone occupied while a probe is still inside.
                    if (ZoneTrackingUtilities.LocalCount(__instance) == 0 && ZoneTrackingUtilities.ProbeCount(__instance) > 0)
                        return false;
                }
            }
            catch { }

            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerTrigger), nameof(PlayerTrigger.OnTriggerEnter))]
    public static class PlayerTriggerEnterPatch
    {
        public static bool Prefix(Collider other)
        {
            if (!SteamIntegration.hasLobby)
                return true;

            // Remote reps and probes never reach PlayerTrigger's native enter. If the check
            // throws, the native method runs.
            try { return !ZoneTrackingUtilities.IsRemoteRep(other) && !ZoneTrackingUtilities.IsProbe(other); }
            catch { return true; }
        }

        public static void Postfix(PlayerTrigger __instance, Collider other)
        {
            // Each enter goes to TriggerRelay with the trigger's layer mask and the enter and exit
            // event types. Exceptions are thrown away.
            try { TriggerRelay.Local(__instance, other, __instance.TriggerLayerMask.value, true, SceneEventType.PlayerTriggerEnter, SceneEventType.PlayerTriggerExit); }
            catch { }
        }
    }
}
