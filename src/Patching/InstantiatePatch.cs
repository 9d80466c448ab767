using System;
using Entanglement.Network;
using Entanglement.Objects;
using HarmonyLib;
using StressLevelZero.AI;
using StressLevelZero.Pool;
using UnityEngine;

namespace Entanglement.Patching
{
    /// <summary>
    /// In a lobby, an NPC or turret a pool spawns is watched with its pool, and on the host it goes to
    /// every machine: a new NPC with its ids, the same one back again as a respawn, a turret by its
    /// place. A client keeps its own turret copy off until the host's bind.
    /// </summary>
    [HarmonyPatch(typeof(Pool), nameof(Pool.Spawn))]
    public static class InstantiatePatch
    {
        // A spawn that leaves the pool's count as it was brought back a body the pool had.
        public static void Prefix(Pool __instance, out int __state)
        {
            __state = __instance._pooledObjects.Count;
        }

        public static void Postfix(Pool __instance, Poolee __result, int __state)
        {
            try
            {
                if (!SteamIntegration.hasLobby || !__result)
                    return;
                GameObject go = __result.gameObject;
                bool turret = TurretSync.IsTurret(go);
                if (!turret && !IsSceneNpc(go))
                    return;
                bool respawn = __instance._pooledObjects.Count == __state;
                NpcPoolGuard.OnNpcSpawned(__instance, respawn);
                if (!Node.isServer)
                {
                    if (!turret)
                        return;
                    if (respawn)
                        TurretSync.Unbind(go);
                    TurretSync.KeepLocal(go);
                    return;
                }
                // What the mod spawns itself it registers where it spawns it.
                if (SpawnManager.SpawnOverride)
                    return;
                if (turret)
                {
                    TurretSync.BindLater(go);
                    return;
                }
                PooleeSyncable known = PooleeSyncable._Cache.Get(go);
                if (respawn && known && known.id != 0)
                    SpawnCatchUp.BroadcastRespawn(known);
                else
                    RegisterHostSpawn(go);
            }
            catch (Exception e)
            {
                PatchGuard.Report("InstantiatePatch", e);
            }
        }

        /// <summary>
        /// An NPC: a body with a brain.
        /// </summary>
        public static bool IsSceneNpc(GameObject go)
        {
            return go && go.GetComponentInChildren<AIBrain>(true);
        }

        /// <summary>
        /// Host: gives a spawned body a block of ids, body i taking the first + i, and sends it to
        /// everyone; false when it is registered already or can't be.
        /// </summary>
        public static bool RegisterHostSpawn(GameObject go)
        {
            if (!Node.isServer || !go)
                return false;
            PooleeSyncable known = PooleeSyncable._Cache.Get(go);
            if (known && known.id != 0)
                return false;
            Rigidbody[] bodies = PooleeSyncable.SyncBodies(go);
            if (bodies.Length > byte.MaxValue)
                return false;
            ushort head = ObjectSync.GetNextObjectIdBlock(bodies.Length);
            for (ushort i = 0; i < bodies.Length; i++)
            {
                if (!bodies[i])
                    continue;
                ushort id = (ushort)(head + i);
                TransformSyncable sync = TransformSyncable.cache.GetOrAdd(bodies[i].gameObject);
                if (sync)
                {
                    ObjectSync.MoveSyncable(sync, id);
                    sync.ClearOwner();
                    sync.TrySetStale(SteamIntegration.lobbyOwnerId);
                }
                else
                    TransformSyncable.CreateSync(SteamIntegration.lobbyOwnerId, bodies[i], id);
            }
            PooleeSyncable poolee = PooleeSyncable.Attach(go);
            poolee.AssignId(head, (byte)bodies.Length);
            poolee.BindTransforms(go.GetComponentsInChildren<TransformSyncable>(true));
            SpawnCatchUp.Broadcast(poolee);
            NpcTrace.Log("host spawn " + go.name + " #" + head + " bodies=" + bodies.Length + " sent to everyone");
            return true;
        }
    }
}
