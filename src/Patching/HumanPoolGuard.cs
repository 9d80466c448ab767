/*
 * While a Steam lobby is open, Harmony prefixes decide which machine may send scene NPCs back to
 * their pool and which may spawn them. When a zone is disabled, ZoneDespawnGuard judges its NPC.
 * On the host it refuses only an NPC that spawned moments ago while its pool keeps respawning. On
 * a guest it refuses any NPC that has a synced id. Zone and arena spawn methods all ask
 * SceneNpcHost.AllowLocalSpawn, which lets guests spawn only when the spawn override is set or,
 * for zone spawners, when the spawner spawns turrets; that turret answer is cached per spawner
 * until OnSceneCleanup empties the cache.
 */
using HarmonyLib;

using StressLevelZero.Pool;
using StressLevelZero.Props;
using StressLevelZero.Zones;

using Entanglement.Objects;
using Entanglement.Network;

namespace Entanglement.Patching
{
    /// <summary>
    /// Answers whether a zone-disabled NPC may go back to its pool; true keeps the game's usual
    /// despawn.
    /// </summary>
    public static class ZoneDespawnGuard
    {
        /// <summary>
        /// Counts refusals on a guest; the count only throttles logging.
        /// </summary>
        private static int blocked;
        /// <summary>
        /// Counts refusals on the host; the count only throttles logging.
        /// </summary>
        private static int stormKept;

        /// <summary>
        /// Age in seconds of game time (Time.time) below which a host NPC counts as freshly
        /// spawned.
        /// </summary>
        private const float JustSpawned = 1.5f;

        public static bool Allows(ZoneTracker tracker)
        {
            try
            {
                // With no lobby or a destroyed tracker, nothing is synced, so the despawn goes
                // ahead.
                if (!SteamIntegration.hasLobby || !tracker)
                {
                    return true;
                }

                // The host runs zone timers; guests never send an NPC the
                // host syncs back into its pool.
                if (Node.isServer)
                {
                    return HostAllows(tracker);
                }

                // An NPC with no synced object, or with id 0, is despawned as usual.
                PooleeSyncable npc = PooleeSyncable.SyncedNpcOf(tracker.transform);
                if (npc == null || npc.id == 0)
                {
                    return true;
                }

                blocked++;
                // Logs refusals 1 to 10, then only every 100th (100, 200, …), so a steady stream
                // of refusals can't flood the log.
                if (blocked <= 10 || blocked % 100 == 0)
                {
                    NpcTrace.Log("kept #" + npc.id + " out of its pool here (" + blocked + " so far)");
                }

                return false;
            }
            catch
            {
                // Any exception falls back to allowing the despawn.
                return true;
            }
        }

        // While a pool keeps respawning its NPCs, never send one back into
        // the pool right after it spawned.
        private static bool HostAllows(ZoneTracker tracker)
        {
            // Uses the nearest Poolee at or above the tracker; without one, or without a pool,
            // there is nothing to guard.
            Poolee npc = tracker.GetComponentInParent<Poolee>();
            if (!npc || !npc.pool)
            {
                return true;
            }

            // Example: spawned at 20.0 s and disabled at 21.0 s gives 1.0 s, under 1.5, so it is
            // refused if the pool is storming; disabled at 21.6 s gives 1.6 s, which is allowed.
            float lived = UnityEngine.Time.time - npc.timeSpawned;
            if (lived > JustSpawned || !NpcPoolGuard.Storming(npc.pool))
            {
                return true;
            }

            stormKept++;
            if (stormKept <= 10 || stormKept % 100 == 0)
            {
                EntangleLogger.Log("[NpcPool] Kept " + npc.name + " out of its pool " + lived.ToString("F2") + "s after it spawned, while " + npc.pool.name + " was respawning its NPCs over and over (" + stormKept + " so far)");
            }

            return false;
        }
    }

    // Keeps NPCs out of their pool when their zone is disabled, where the
    // guard says so.
    [HarmonyPatch(typeof(ZoneTracker), nameof(ZoneTracker.OnZoneDisabled))]
    public static class ZoneTrackerDisabledPatch
    {
        /// <summary>
        /// Returning false skips the original OnZoneDisabled entirely, so the despawn never
        /// happens.
        /// </summary>
        public static bool Prefix(ZoneTracker __instance)
        {
            if (ZoneDespawnGuard.Allows(__instance))
            {
                return true;
            }

            // Never despawn, but still run the zone's disabled event.
            try
            {
                // Because the original method is skipped, its disabled delegate is invoked here by
                // hand; a failure there is reported but still returns false.
                __instance.onDisabledDelegate?.Invoke();
            }
            catch (System.Exception e)
            {
                PatchGuard.Report("ZoneTrackerDisabledPatch", e);
            }

            return false;
        }
    }

    // In a lobby, claimed spawners start with their spawn override on.
    [HarmonyPatch(typeof(ClaimedSpawner), nameof(ClaimedSpawner.Start))]
    public static class ClaimedSpawnerLobbyPatch
    {
        public static void Prefix(ClaimedSpawner __instance)
        {
            if (SteamIntegration.hasLobby && __instance)
            {
                // Set in a prefix so the flag is already on when Start's own code runs.
                __instance.spawnOverride = true;
            }
        }
    }

    // Only the host runs zone spawners, except those that spawn turrets.
    [HarmonyPatch(typeof(StressLevelZero.Zones.ZoneSpawner), nameof(StressLevelZero.Zones.ZoneSpawner.Spawn))]
    public static class ZoneSpawnerHostPatch
    {
        /// <summary>
        /// Falls through to the turret check only when plain host rules would refuse the spawn.
        /// </summary>
        public static bool Prefix(StressLevelZero.Zones.ZoneSpawner __instance)
        {
            return SceneNpcHost.AllowLocalSpawn(__instance);
        }
    }

    /// <summary>
    /// StartSpawn follows the same rule as Spawn, so a guest can't begin a spawn it isn't allowed
    /// to finish.
    /// </summary>
    [HarmonyPatch(typeof(StressLevelZero.Zones.ZoneSpawner), nameof(StressLevelZero.Zones.ZoneSpawner.StartSpawn))]
    public static class ZoneStartSpawnHostPatch
    {
        public static bool Prefix(StressLevelZero.Zones.ZoneSpawner __instance)
        {
            return SceneNpcHost.AllowLocalSpawn(__instance);
        }
    }

    // Only the host runs the arena's enemy spawns.
    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_EnemySpawner), nameof(StressLevelZero.Arena.Arena_EnemySpawner.SpawnEnemy))]
    public static class ArenaEnemyHostPatch
    {
        /// <summary>
        /// Arena spawns get no turret exception; these prefixes take no instance to check.
        /// </summary>
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_SpawnEnemies), nameof(StressLevelZero.Arena.Arena_SpawnEnemies.SpawnEnemies))]
    public static class ArenaWaveHostPatch
    {
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_SpawnEnemies), nameof(StressLevelZero.Arena.Arena_SpawnEnemies.SpawnEnemyProfile))]
    public static class ArenaProfileHostPatch
    {
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_SpawnEnemies), nameof(StressLevelZero.Arena.Arena_SpawnEnemies.SpawnZombieThrower))]
    public static class ArenaThrowerHostPatch
    {
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_SpawnEnemies), nameof(StressLevelZero.Arena.Arena_SpawnEnemies.SpawnOrEvolveClone))]
    public static class ArenaCloneHostPatch
    {
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_SpawnEnemies), nameof(StressLevelZero.Arena.Arena_SpawnEnemies.SpawnProtectKing))]
    public static class ArenaKingHostPatch
    {
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_SpawnEnemies), nameof(StressLevelZero.Arena.Arena_SpawnEnemies.SpawnFriendlyFords))]
    public static class ArenaFriendlyHostPatch
    {
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Arena.Arena_SpawnEnemies), nameof(StressLevelZero.Arena.Arena_SpawnEnemies.SpawnThreeFriendlyFords))]
    public static class ArenaThreeFriendlyHostPatch
    {
        public static bool Prefix()
        {
            return SceneNpcHost.AllowLocalSpawn();
        }
    }

    public static class SceneNpcHost
    {
        /// <summary>
        /// No lobby or the spawn override set: spawn locally. Otherwise only the host spawns.
        /// Example: a guest in a lobby with the override off gets false.
        /// </summary>
        public static bool AllowLocalSpawn()
        {
            if (!SteamIntegration.hasLobby || SpawnManager.SpawnOverride)
            {
                return true;
            }

            return Node.isServer;
        }

        public static bool AllowLocalSpawn(StressLevelZero.Zones.ZoneSpawner spawner)
        {
            // Short-circuits: the turret cache is only consulted and filled when AllowLocalSpawn()
            // is false, that is on a guest without the override.
            return AllowLocalSpawn() || SpawnsTurrets(spawner);
        }

        public static void OnSceneCleanup()
        {
            // Empties the turret cache kept below.
            turretSpawners.Clear();
        }

        /// <summary>
        /// Keyed by the spawner's instance id; the value records whether its spawnObject prefab is
        /// a turret.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, bool> turretSpawners = new System.Collections.Generic.Dictionary<int, bool>();

        // Zone spawners that spawn turrets also run on guests; the answer is
        // cached per spawner.
        private static bool SpawnsTurrets(StressLevelZero.Zones.ZoneSpawner spawner)
        {
            try
            {
                if (!spawner)
                {
                    return false;
                }

                int id = spawner.GetInstanceID();
                bool turret;
                if (!turretSpawners.TryGetValue(id, out turret))
                {
                    StressLevelZero.Data.SpawnableObject obj = spawner.spawnObject;
                    // A missing spawnObject or prefab is cached as not a turret.
                    turret = obj != null && obj.prefab && TurretSync.IsTurret(obj.prefab);
                    turretSpawners[id] = turret;
                }

                return turret;
            }
            catch
            {
                // If an exception comes before the cache write, nothing is stored and the check
                // runs again next call; the spawn is refused meanwhile.
                return false;
            }
        }
    }
}
