/*
 * Harmony patches broadcast scene events from world objects: a pull device being pulled, an NPC
 * dying, a magazine going into a MonoMat and a spawn gun firing. The pull and death sends go ahead
 * only when SceneEventSync.MarkEvent accepts a key built from the source's instance ID and the
 * event type. The static flags isRemoteDeath and isRemoteInsert, while true, stop these patches
 * from broadcasting. The spawn gun patch runs as a coroutine that waits for the pool's last spawn.
 * On the server it registers that object; on a client it sends a spawn request and hides the local
 * copy.
 */
using System.Collections.Generic;
using HarmonyLib;
using StressLevelZero.Interaction;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Objects;
using MelonLoader;
using UnityEngine;
using StressLevelZero.AI;
using StressLevelZero.Extensions;
using StressLevelZero.Data;
using StressLevelZero.Pool;
using StressLevelZero.Props.Weapons;

namespace Entanglement.Patching
{
    [HarmonyPatch(typeof(PullDevice), nameof(PullDevice.OnGripAttachedUpdate))]
    public static class PullDevicePatch
    {
        /// <summary>
        /// Holds the last seen pulled state of each PullDevice, keyed by instance ID, so only a
        /// change between calls is acted on.
        /// </summary>
        public static Dictionary<int, bool> pulledStates = new Dictionary<int, bool>();
        public static void Postfix(PullDevice __instance)
        {
            try
            {
                if (!SteamIntegration.hasLobby)
                    return;

                var pulled = __instance._isPulled;

                var id = __instance.GetInstanceID();
                if (!pulledStates.TryGetValue(id, out var last))
                {
                    // First observation: record baseline without firing.
                    pulledStates[id] = pulled;
                    return;
                }

                // For example, the states false, false, true, true, false send one event, at the
                // third call. The drop back to false only updates the stored state.
                if (pulled == last)
                    return;
                pulledStates[id] = pulled;

                // Only the rising edge is a pull.
                if (!pulled)
                    return;

                // The key joins the device's instance ID with PullDevicePull. The send happens
                // only when MarkEvent returns true for that key.
                if (!SceneEventSync.MarkEvent(SceneEventSync.EventKey(id, SceneEventType.PullDevicePull)))
                    return;
                SceneEventSync.SendEvent(SceneEventType.PullDevicePull, __instance.transform, 0, true);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("PuzzlePatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(AIBrain), nameof(AIBrain.OnDeath))]
    public static class AIBrainDeathPatch
    {
        /// <summary>
        /// While true, a death is only noted to CorpseCleanup and is not broadcast.
        /// </summary>
        public static bool isRemoteDeath = false;
        public static void Postfix(AIBrain __instance)
        {
            // Register locally-killed NPCs before the network gate.
            try { CorpseCleanup.Register(__instance); } catch { }
            try
            {

            if (!SteamIntegration.hasLobby)
                return;

            if (isRemoteDeath)
            {
                CorpseCleanup.NoteDeathSent(__instance);
                return;
            }

            // One death send per source — burning the key even when the send is
            // skipped, or a later replay would broadcast.
            if (!SceneEventSync.MarkEvent(SceneEventSync.EventKey(__instance.GetInstanceID(), SceneEventType.NpcDeath)))
                return;

            var syncable = SceneEventSync.FindPooleeSyncable(__instance.transform);
            // An NPC under a Poolee whose syncable cannot be found sends nothing, but its key is
            // already marked. An NPC outside any pool is sent with id 0.
            if (syncable == null && __instance.GetComponentInParent<Poolee>())
                return;

            SceneEventSync.SendEvent(SceneEventType.NpcDeath, __instance.transform, syncable ? syncable.id : (ushort)0,
                true);
            // NoteDeathSent follows only a real send or a remote death. The paths that skip above
            // leave CorpseCleanup with just the Register call.
            CorpseCleanup.NoteDeathSent(__instance);

            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("PuzzlePatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Control_MonoMat), nameof(Control_MonoMat.InsertMagazine))]
    public static class MonoMatInsertPatch
    {
        /// <summary>
        /// While true, the postfix returns before sending anything.
        /// </summary>
        public static bool isRemoteInsert = false;
        public static void Prefix(Control_MonoMat __instance, out long __state)
        {
            __state = 0;
            try
            {
                // Both bullet counts are packed into one long for the postfix: medium in the high
                // 32 bits and small in the low 32. The uint cast stops a negative small count from
                // filling the high bits. For example, medium 3 and small 5 give (3 << 32) | 5. If
                // reading the counts fails, __state stays 0.
                if (__instance)
                    __state = ((long)__instance._mediumBullets << 32) | (uint)__instance._smallBullets;
            }
            catch { }
        }

        public static void Postfix(Control_MonoMat __instance, Magazine magazine, long __state)
        {
            try
            {
                if (!SteamIntegration.hasLobby)
                    return;
                if (isRemoteInsert)
                    return;

                ushort magazineId = 0;
                if (magazine)
                {
                    // Only a valid synced magazine gives its objectId. Otherwise 0 is sent and a
                    // warning is logged.
                    var ts = TransformSyncable.cache.Get(magazine.gameObject);
                    if (ts && ts.isValid)
                        magazineId = ts.objectId;
                }

                if (magazineId == 0)
                    EntangleLogger.Warn("A magazine was inserted into a MonoMat but wasn't synced, other players won't see it go in!");

                SceneEventSync.SendEvent(SceneEventType.MonoMatInsert, __instance.transform, magazineId, false);

                if (!Node.isServer)
                {
                    // Only non-server nodes send deposits. Each delta is the count now minus the
                    // packed count from before the insert, so small 5 before and 25 after gives
                    // 20. The small delta is sent with true and the medium delta with false.
                    int deltaSmall = __instance._smallBullets - (int)(uint)(__state & 0xffffffff);
                    int deltaMedium = __instance._mediumBullets - (int)(__state >> 32);

                    MonoMatSync.SendDeposit(__instance, deltaSmall, true);
                    MonoMatSync.SendDeposit(__instance, deltaMedium, false);
                }

            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("PuzzlePatches.Postfix", ex);
            }

        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Props.Weapons.SpawnGun), nameof(StressLevelZero.Props.Weapons.SpawnGun.OnFire))]
    public class SpawnFirePatch
    {
        public static void Postfix(StressLevelZero.Props.Weapons.SpawnGun __instance)
        {
            if (!SteamIntegration.hasLobby)
                return;
            // The postfix only starts the coroutine, so the mode, pool and spawn checks happen
            // there a couple of frames later.
            MelonCoroutines.Start(SpawnGunFire(__instance));
        }

        public static System.Collections.IEnumerator SpawnGunFire(StressLevelZero.Props.Weapons.SpawnGun __instance)
        {
            var spawnable = __instance._selectedSpawnable;
            // Only SPAWN mode with a spawnable selected goes on.
            if (__instance._selectedMode != StressLevelZero.Props.Weapons.UtilityModes.SPAWN || !spawnable)
                yield break;

            // wait for the pool's _lastSpawn.
            yield return null;
            yield return null;

            // The pool is looked up by the spawnable's title, and its _lastSpawn is taken as the
            // object this shot produced.
            var pool = PoolManager.GetPool(spawnable.title);
            if (!pool)
                yield break;

            var spawn = pool._lastSpawn;
            if (!spawn)
                yield break;

            // A client asks for the spawn at the local copy's pose and then hides its copy. The
            // server keeps its own spawn and sends it to everyone with its ids.
            if (Node.isServer)
            {
                // An object that comes back out of its pool keeps its id; it is sent again at its new place.
                PooleeSyncable known = PooleeSyncable._Cache.Get(spawn.gameObject);
                if (known && known.id != 0)
                    SpawnCatchUp.BroadcastRespawn(known);
                else
                    InstantiatePatch.RegisterHostSpawn(spawn.gameObject);
            }
            else
            {
                var trans = spawn.transform;
                var pos = trans.position;
                var rot = trans.rotation;

                // The request carries only the title and the pose. The local copy is then
                // disabled, not destroyed.
                var spawnData = new SpawnRequestMessageData
                {
                    title = spawnable.title,
                    transform = new Data.SimplifiedTransform(pos, rot),
                };

                var msg = NetworkMessage.CreateMessage(BuiltInMessageType.SpawnRequest, spawnData);
                Node.activeNode.BroadcastMessage(NetworkChannel.Object, msg.GetBytes());

                // Hide the local client copy.
                spawn.gameObject.SetActive(false);
            }
        }
    }

}
