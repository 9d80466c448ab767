/*
 * Relays player and laser trigger volumes between peers, so that zones on the host react to
 * clients' players. On each peer, trigger postfixes pass the local rig's transitions to
 * TriggerRelay.Local. Local counts overlapping rig colliders per volume and has clients send an
 * event only on the first enter and the last exit. On the host, TriggerRelay.Apply records which
 * clients are inside each volume and replays the first enter and the final exit by calling the
 * volume's own handlers with a collider from the host's rig. Both steps share the applying flag
 * and the per-volume counts. OnSceneCleanup drops them.
 */
using HarmonyLib;
using StressLevelZero.Zones;
using System.Collections.Generic;
using UnityEngine;
using Entanglement.Data;
using Entanglement.Objects;
using Entanglement.Representation;
using Entanglement.Network;

namespace Entanglement.Patching
{
    [HarmonyPatch(typeof(PlayerTrigger), nameof(PlayerTrigger.OnTriggerExit))]
    public static class PlayerTriggerExitPatch
    {
        public static bool Prefix(Collider other)
        {
            if (!SteamIntegration.hasLobby)
                return true;

            try
            {
                // Within a lobby, exits caused by a remote player's representation or a probe
                // collider are skipped, so they cannot end a zone the local player set off.
                return !ZoneTrackingUtilities.IsRemoteRep(other) && !ZoneTrackingUtilities.IsProbe(other);
            }
            catch
            {
                // If the check fails, the exit runs as it would without the mod.
                return true;
            }
        }

        public static void Postfix(PlayerTrigger __instance, Collider other)
        {
            try
            {
                // The exit type is picked by the false flag, and both types are passed so Local
                // can choose.
                TriggerRelay.Local(__instance, other, __instance.TriggerLayerMask.value, false,
                    SceneEventType.PlayerTriggerEnter, SceneEventType.PlayerTriggerExit);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(TriggerLasers), nameof(TriggerLasers.OnTriggerEnter))]
    public static class TriggerLasersEnterPatch
    {
        public static void Postfix(TriggerLasers __instance, Collider other)
        {
            try
            {
                TriggerRelay.Local(__instance, other, __instance.LayerFilter.value, true,
                    SceneEventType.LaserTriggerEnter, SceneEventType.LaserTriggerExit);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(TriggerLasers), nameof(TriggerLasers.OnTriggerExit))]
    public static class TriggerLasersExitPatch
    {
        public static void Postfix(TriggerLasers __instance, Collider other)
        {
            try
            {
                TriggerRelay.Local(__instance, other, __instance.LayerFilter.value, false,
                    SceneEventType.LaserTriggerEnter, SceneEventType.LaserTriggerExit);
            }
            catch { }
        }
    }

    // Nothing on the host simulates remote players, so when one walks into a host-side
    // trigger the zone just never hears about it. The client reports the transition;
    // the host replays it while pretending to be the player.
    public static class TriggerRelay
    {
        /// <summary>
        /// Keyed by volume instance id, this holds how many colliders of the local rig are inside
        /// that volume. A rig has several colliders, so one body can enter a volume more than once.
        /// </summary>
        private static readonly Dictionary<int, int> localInside = new Dictionary<int, int>();
        /// <summary>
        /// Per volume, the clients the host has entered it for; its enter is replayed for the first
        /// of them, and its exit only when the last of them has left.
        /// </summary>
        private static readonly Dictionary<int, HashSet<long>> relayed = new Dictionary<int, HashSet<long>>();
        /// <summary>
        /// This is true while the host replays a client's transition, so the trigger callbacks it
        /// fires do not reach Local and get counted or sent.
        /// </summary>
        private static bool applying;

        /// <summary>
        /// Clearing both tables keeps counts and client sets from an old scene from blocking
        /// replays in the next.
        /// </summary>
        public static void OnSceneCleanup()
        {
            localInside.Clear();
            relayed.Clear();
        }

        private static bool IsLocal(Collider other)
        {
            try
            {
                return other != null && PlayerScripts.playerRig != null
                    && other.transform.IsChildOf(PlayerScripts.playerRig.transform);
            }
            catch { return false; }
        }

        private static bool InMask(Collider collider, int mask)
        {
            // A collider on layer 8 tests bit 256 of the mask, and the collider is counted only if
            // that bit is set.
            return (mask & (1 << collider.gameObject.layer)) != 0;
        }

        public static void Local(Component volume, Collider other, int mask, bool enter,
            SceneEventType enterType, SceneEventType exitType)
        {
            if (applying || !SteamIntegration.hasLobby || volume == null)
                return;
            if (!IsLocal(other) || !InMask(other, mask))
                return;

            int key = volume.GetInstanceID();
            localInside.TryGetValue(key, out int inside);

            // Only the 0 to 1 change sends an enter. With two colliders entering, the first sees 0
            // and sends, the second sees 1 and returns.
            if (enter)
            {
                localInside[key] = inside + 1;
                if (inside > 0)
                    return;
            }
            else
            {
                // An exit with no counted enter is dropped, so the count never goes negative. Only
                // the 1 to 0 change sends.
                if (inside <= 0)
                    return;
                localInside[key] = inside - 1;
                if (inside > 1)
                    return;
            }

            // The host still counts here, because Apply reads these counts to tell whether the
            // host is physically inside. It just does not send.
            if (Node.isServer)
                return;

            SceneEventSync.SendEvent(enter ? enterType : exitType, volume.transform);
        }

        // Called when a trigger transition arrives from another peer.
        // Returns false when the event is not a trigger transition.
        public static bool Apply(SceneEventType type, Transform target, long sender)
        {
            bool enter;
            bool laser;
            switch (type)
            {
                case SceneEventType.PlayerTriggerEnter:
                    enter = true;
                    laser = false;
                    break;
                case SceneEventType.PlayerTriggerExit:
                    enter = false;
                    laser = false;
                    break;
                case SceneEventType.LaserTriggerEnter:
                    enter = true;
                    laser = true;
                    break;
                case SceneEventType.LaserTriggerExit:
                    enter = false;
                    laser = true;
                    break;
                default:
                    return false;
            }

            // Clients run triggers natively; their own overlap tracking is the source.
            if (!Node.isServer || target == null)
                return true;

            TriggerLasers lasers = laser ? target.GetComponent<TriggerLasers>() : null;
            PlayerTrigger player = laser ? null : target.GetComponent<PlayerTrigger>();
            Component volume = laser ? lasers : player;
            if (volume == null)
                return true;

            int key = volume.GetInstanceID();
            localInside.TryGetValue(key, out int localCount);
            // The client set is created on first use for each volume.
            if (!relayed.TryGetValue(key, out HashSet<long> clients))
                relayed[key] = clients = new HashSet<long>();

            // Short-circuiting means that when the host is inside, the sender is not recorded, and
            // its later exit fails the Remove below. Example: A enters, giving {A} and an enter
            // replay. B enters, giving {A,B} with no replay. A leaves, giving {B} with no replay.
            // B leaves, giving an empty set and an exit replay.
            if (enter)
            {
                // The host already sees the player inside this volume; it will replay that.
                if (localCount > 0 || !clients.Add(sender) || clients.Count > 1)
                    return true;
            }
            else if (!clients.Remove(sender) || clients.Count > 0 || localCount > 0)
            {
                // An exit is replayed only if its client's enter was counted, once no other client
                // is inside, and not while the host is still physically inside.
                return true;
            }

            // The collider must pass the volume's own layer mask, or the volume's handler would
            // ignore it.
            Collider hostCollider = HostCollider(laser ? lasers.LayerFilter.value : player.TriggerLayerMask.value);
            if (hostCollider == null)
            {
                // Undoing the add leaves nothing to replay on exit, and lets a later enter from
                // this sender try again.
                if (enter)
                    clients.Remove(sender);
                return true;
            }

            // applyingRemote is cleared for the call, so reactions that check it, such as
            // GarageDoorSync.Send, treat what the trigger sets off as a local action and broadcast
            // it.
            applying = true;
            bool wasApplying = SceneEventSync.applyingRemote;
            SceneEventSync.applyingRemote = false;
            try
            {
                if (laser)
                {
                    if (enter) lasers.OnTriggerEnter(hostCollider);
                    else lasers.OnTriggerExit(hostCollider);
                }
                else
                {
                    if (enter) player.OnTriggerEnter(hostCollider);
                    else player.OnTriggerExit(hostCollider);
                }
            }
            catch (System.Exception e)
            {
                EntangleLogger.Debug("[Trigger] Could not run " + target.name + " for a client: " + e.Message);
            }
            finally
            {
                applying = false;
                // The earlier value is restored rather than forced to false, because this can run
                // while a remote event is being applied.
                SceneEventSync.applyingRemote = wasApplying;
            }
            return true;
        }

        /// <summary>
        /// The zone's player object is used first, but only if its collider passes the mask and
        /// sits under the local rig. Otherwise this takes the first enabled collider in the mask
        /// among all rig children, including those on inactive objects.
        /// </summary>
        private static Collider HostCollider(int mask)
        {
            try
            {
                // Prefer the zone's player probe when it belongs to the local rig.
                GameObject probe = SceneZone.PlayerObject;
                if (probe != null)
                {
                    Collider probeCollider = probe.GetComponent<Collider>();
                    if (probeCollider != null && InMask(probeCollider, mask) && IsLocal(probeCollider))
                        return probeCollider;
                }

                if (PlayerScripts.playerRig != null)
                {
                    Collider[] colliders = PlayerScripts.playerRig.GetComponentsInChildren<Collider>(true);
                    for (int i = 0; i < colliders.Length; i++)
                    {
                        if (colliders[i] != null && colliders[i].enabled && InMask(colliders[i], mask))
                            return colliders[i];
                    }
                }
            }
            catch { }
            // No matching collider, or any exception, yields null, and Apply then skips the
            // replay.
            return null;
        }
    }
}
