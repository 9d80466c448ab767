using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Entanglement.Network;
using Entanglement.Extensions;
using Entanglement.Objects;
using Entanglement.Data;
using StressLevelZero.AI;
using StressLevelZero.Pool;
using StressLevelZero.Zones;

namespace Entanglement.Patching
{
    // Story and level events, so host and clients see the same ones.

    [HarmonyPatch(typeof(jimmySwallow), "goSwallow")]
    public static class JimmySwallowPatch
    {
        public static void Postfix(jimmySwallow __instance)
        {
            try { StoryInteractSync.Send(SceneEventType.JimmySwallow, __instance.transform); }
            catch (Exception e) { PatchGuard.Report("StoryInteractPatches.Postfix", e); }
        }
    }
    [HarmonyPatch(typeof(GameControl_TowerBoss), "NextStage")]
    public static class TowerBossNextPatch
    {
        public static void Postfix(GameControl_TowerBoss __instance)
        {
            try { StoryInteractSync.Send(SceneEventType.TowerBossNext, __instance.transform); }
            catch (Exception e) { PatchGuard.Report("StoryInteractPatches.Postfix", e); }
        }
    }
    [HarmonyPatch(typeof(GameControl_TowerBoss), "ElevatorSteamTurnOff")]
    public static class TowerBossSteamPatch
    {
        public static void Postfix(GameControl_TowerBoss __instance)
        {
            try { StoryInteractSync.Send(SceneEventType.TowerBossSteam, __instance.transform); }
            catch (Exception e) { PatchGuard.Report("StoryInteractPatches.Postfix", e); }
        }
    }
    [HarmonyPatch(typeof(GameControl_TowerBoss), "teleport")]
    public static class TowerBossTeleportPatch
    {
        public static void Postfix(GameControl_TowerBoss __instance)
        {
            try { StoryInteractSync.Send(SceneEventType.TowerBossTeleport, __instance.transform); }
            catch (Exception e) { PatchGuard.Report("StoryInteractPatches.Postfix", e); }
        }
    }
    [HarmonyPatch(typeof(GameControl_Tower), "ToggleDance")]
    public static class TowerDancePatch
    {
        public static void Postfix(GameControl_Tower __instance, bool on)
        {
            try { StoryInteractSync.Send(SceneEventType.TowerDance, __instance.transform, (ushort)(on ? 1 : 0)); }
            catch (Exception e) { PatchGuard.Report("StoryInteractPatches.Postfix", e); }
        }
    }
    // Despawn volumes. Player reps, ragdolls and zone probes never trigger one;
    // anything else goes through the zone guard first.
    [HarmonyPatch(typeof(StressLevelZero.Zones.DespawnVolume), "OnTriggerEnter")]
    public static class DespawnVolumePatch
    {
        public static bool Prefix(Collider other)
        {
            try
            {
                if (!other) return true;
                Rigidbody body = other.attachedRigidbody;
                Transform root = body ? body.transform.root : other.transform.root;
                if (!root) return true;
                string who = root.name;
                // Returning false keeps the game's despawn from running on these objects.
                if (who.StartsWith("PlayerRep.") || who.StartsWith("Ragdoll.") || who.StartsWith("ZoneProbe.")) return false;
                // A collider with no tracker is passed to the guard as null.
                return ZoneDespawnGuard.Allows(TrackerOf(other));
            }
            catch { return true; }
        }

        private static ZoneTracker TrackerOf(Collider other)
        {
            var proxy = TriggerRefProxy.Cache.Get(other.gameObject);
            if (proxy == null || !proxy.root) return null;
            return ZoneTracker.Cache.Get(proxy.root);
        }
        // What the volume despawns is announced to the other machines.
        public static void Postfix(DespawnVolume __instance, Collider other, bool __runOriginal)
        {
            try
            {
                // Nothing was despawned here when the prefix kept the despawn from running.
                if (!other || !__runOriginal) return;
                Rigidbody body = other.attachedRigidbody;
                if (!body) return;
                // The Poolee may be null for a body that is not pooled, and it is passed through
                // as it is.
                ReclaimSync.BroadcastDespawn(body.GetComponentInParent<Poolee>(), body);
            }
            catch (Exception ex) { PatchGuard.Report("StoryInteractPatches.Postfix", ex); }
        }
        // Reports the game's own failure with the entering body named, and
        // swallows it.
        public static System.Exception Finalizer(System.Exception __exception, Collider other)
        {
            // Returning null swallows the exception, so one failing despawn does not break the
            // trigger for other bodies.
            if (__exception == null) return null;
            string who = "?";
            try
            {
                Rigidbody body = other ? other.attachedRigidbody : null;
                Transform root = body ? body.transform.root : (other ? other.transform.root : null);
                who = root ? root.name : "?";
                var poolee = body ? body.GetComponentInParent<Poolee>() : null;
                who += poolee ? (poolee.pool ? " (pool " + poolee.pool.name + ")" : " (a poolee with no pool)") : " (not pooled)";
            }
            catch { }
            PatchGuard.Report("DespawnVolume.OnTriggerEnter (the game's own) on " + who, __exception);
            return null;
        }
    }

    // Turret state, firing and death are replayed on every machine.

    public static class TurretEventSync
    {
        public static bool isRemote = false;
        // Events the host could not send for a turret without a spawn id.
        private static int unaddressed = 0;
        private static int stateLogs = 0;

        /// <summary>
        /// record marks whether the event is kept for replay; state and fire are sent with record
        /// set to false.
        /// </summary>
        private static void Send(SceneEventType type, EnemyTurret turret, ushort arg, bool record)
        {
            if (isRemote || !SteamIntegration.hasLobby || turret == null) return;
            try
            {
                PooleeSyncable owned = SceneEventSync.FindPooleeSyncable(turret.transform);
                // An id of 0 means the turret has no spawn id, so other machines could not address
                // it.
                if (owned == null || owned.id == 0)
                {
                    // The host registers the turret to give it an id; a client's copy takes the ids
                    // the host gave its bodies.
                    TurretSync.EnsureRegistered(turret);
                    owned = SceneEventSync.FindPooleeSyncable(turret.transform);
                }
                if (owned == null || owned.id == 0)
                {
                    // A client cannot assign the id, so only the host counts and
                    // warns.
                    if (!Node.isServer) return;
                    unaddressed++;
                    // Warns for the first 5 and then every 200th, that is 200, 400 and so on, so
                    // the log does not flood.
                    if (unaddressed <= 5 || unaddressed % 200 == 0)
                        EntangleLogger.Warn("[Turret] " + type.ToString() + " on " + turret.name +
                            " has no spawn id, so it was not sent (" + unaddressed + " so far)");
                    return;
                }

                // Only the machine running the turret sends its state and fire; a
                // kill is sent from any machine.
                if (type != SceneEventType.TurretKill && !owned.RunsHere) return;
                // A pooled turret with no place key is not sent.
                if (string.IsNullOrEmpty(owned.placeKey) && TurretSync.IsPooled(owned.gameObject)) return;
                SceneEventSync.SendEvent(type, owned.transform, arg, record);
            }
            catch { }
        }

        // Sent on every state change of the turret.
        public static void SendState(EnemyTurret turret, EnemyTurret.TurretStates state)
        {
            TurretSight.Describe(turret);
            // Logging stops after 40 state lines until the game restarts, because stateLogs is
            // never reset.
            if (!isRemote && SteamIntegration.hasLobby && stateLogs < 40)
            {
                stateLogs++;
                try { EntangleLogger.Debug("[Turret] " + turret.name + " -> " + state.ToString()); } catch { }
            }
            Send(SceneEventType.TurretState, turret, (ushort)state, false);
        }

        // Sends the current state of the turret under the given object, for a
        // turret that has not changed state since it came up.
        public static void SendCurrentState(GameObject root)
        {
            if (root == null) return;
            try
            {
                EnemyTurret t = root.GetComponentInChildren<EnemyTurret>(true);
                if (t != null) Send(SceneEventType.TurretState, t, (ushort)t.state, false);
            }
            catch { }
        }

        public static void SendFire(EnemyTurret turret)
        {
            // Not recorded: every shot would keep the whole level full.
            Send(SceneEventType.TurretFire, turret, 0, false);
        }

        public static void SendKill(EnemyTurret turret)
        {
            Send(SceneEventType.TurretKill, turret, 0, true);
        }

        public static bool Apply(SceneEventType type, ushort arg, Transform target)
        {
            if (target == null) return false;
            EnemyTurret t = null;

            // A turret torn down meanwhile throws as soon as it is touched.
            try { t = target.GetComponentInChildren<EnemyTurret>(true); }
            catch { return false; }
            if (t == null) return false;

            // Events for a turret this machine owns are not applied, except a kill.
            if (type != SceneEventType.TurretKill)
            {
                PooleeSyncable ps = SceneEventSync.FindPooleeSyncable(t.transform);
                // This machine runs its own turret, so replaying its state or fire would fight it.
                // True is still returned, as the event is treated as handled.
                if (ps != null && ps.id != 0 && ps.CurrentOwner() == SteamIntegration.currentUserId)
                    return true;
            }

            // isRemote keeps the SetState, TriggerFire and Kill postfixes from sending the applied
            // event back out.
            isRemote = true;
            try
            {
                switch (type)
                {
                    case SceneEventType.TurretState:
                        // The state is sent as its integer value.
                        t.SetState((EnemyTurret.TurretStates)arg);
                        return true;
                    case SceneEventType.TurretFire:
                        t.TriggerFire();
                        return true;
                    case SceneEventType.TurretKill:
                        t.Kill();
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("[Turret] Could not apply " + type.ToString() + ": " + e.Message);
                return false;
            }
            finally { isRemote = false; }
        }
    }

    // SetState is the single funnel for the turret's state machine, so this
    // catches deploy, retract and every other deliberate transition in one place.

    [HarmonyPatch(typeof(EnemyTurret), "SetState")]
    public static class TurretSetStatePatch
    {
        public static void Postfix(EnemyTurret __instance, EnemyTurret.TurretStates nextState)
        {
            try { TurretEventSync.SendState(__instance, nextState); }
            catch (Exception e) { PatchGuard.Report("TurretPatches.SetState", e); }
        }
    }

    // Logs what each turret is set up to see, once per turret, and which targets
    // it sees come and go.
    public static class TurretSight
    {
        public static void Describe(EnemyTurret turret)
        {
            try
            {
                // HashSet.Add returns false for a turret already described, so each turret is
                // described only once until cleanup.
                if (turret == null || !described.Add(turret.GetInstanceID())) return;
                AITrigger tg = turret.trigger;
                EntangleLogger.Debug("[TurretSight] " + turret.name + " enabled=" + turret.enabled +
                    " trigger=" + (tg ? (tg.enabled ? "on" : "OFF") : "MISSING") +
                    (tg ? " triggerRadius=" + tg.radius + " fov=" + tg.fov : "") +
                    " visionRadius=" + turret.visionRadius + " visionAngle=" + turret.visionAngle);
            }
            catch (Exception e) { EntangleLogger.Warn("[TurretSight] describe failed: " + e.Message); }
        }

        private static int logs = 0;
        public static void Saw(EnemyTurret turret, AITarget target, bool entered)
        {
            // At most 60 sight lines are logged per scene, and the count is reset in
            // OnSceneCleanup.
            if (logs >= 60) return;
            logs++;
            try
            {
                string who = "unknown";
                if (target)
                {
                    Transform r = target.transform.root;
                    who = r ? r.name : target.name;
                    if (PlayerScripts.playerRig && target.transform.IsChildOf(PlayerScripts.playerRig.transform))
                        who = "LOCAL PLAYER (" + who + ")";
                }
                EntangleLogger.Debug("[TurretSight] " + turret.name + (entered ? " sees " : " lost ") + who +
                    " state=" + turret.state.ToString());
            }
            catch { }
        }

        public static void OnSceneCleanup()
        {
            described.Clear();
            // Clearing the set lets turrets in the next scene, which may reuse instance ids, be
            // described again.
            logs = 0;
        }

        private static readonly HashSet<int> described = new HashSet<int>();
    }

    [HarmonyPatch(typeof(EnemyTurret), "OnAITriggerEnter")]
    public static class TurretSawPatch
    {
        public static void Postfix(EnemyTurret __instance, AITarget target)
        {
            try { TurretSight.Saw(__instance, target, true); }
            catch (Exception e) { PatchGuard.Report("TurretPatches.OnAITriggerEnter", e); }
        }
    }
    [HarmonyPatch(typeof(EnemyTurret), "OnAITriggerExit")]
    public static class TurretLostPatch
    {
        public static bool Prefix(EnemyTurret __instance, AITarget target)
        {
            // An exit while the target is still within the turret's reach plus a
            // metre is dropped, so the turret does not let go of a target it can
            // still reach.
            try
            {
                if (__instance == null || target == null) return true;
                float reach = __instance.visionRadius;
                try { if (__instance.trigger) reach = Mathf.Max(reach, __instance.trigger.radius); } catch { }
                reach += 1f;
                Vector3 d = target.transform.position - __instance.transform.position;
                // Compared squared to avoid a square root. For example, a vision radius of 10 and
                // a trigger radius of 12 give a reach of 13, so any exit within 13 m is dropped.
                if (d.sqrMagnitude <= reach * reach) return false;
            }
            catch { }
            return true;
        }

        public static void Postfix(EnemyTurret __instance, AITarget target)
        {
            try { TurretSight.Saw(__instance, target, false); }
            catch (Exception e) { PatchGuard.Report("TurretPatches.OnAITriggerExit", e); }
        }
    }

    [HarmonyPatch(typeof(EnemyTurret), "TriggerFire")]
    public static class TurretFirePatch
    {
        public static void Postfix(EnemyTurret __instance)
        {
            try { TurretEventSync.SendFire(__instance); }
            catch (Exception e) { PatchGuard.Report("TurretPatches.TriggerFire", e); }
        }
    }
    [HarmonyPatch(typeof(EnemyTurret), "Kill")]
    public static class TurretKillPatch
    {
        public static void Postfix(EnemyTurret __instance)
        {
            try { TurretEventSync.SendKill(__instance); }
            catch (Exception e) { PatchGuard.Report("TurretPatches.Kill", e); }
        }
    }
}
