using UnityEngine;
using UnityEngine.SceneManagement;
using Entanglement.Network;
using Entanglement.Patching;
using System.Collections.Generic;
using StressLevelZero.Pool;
using StressLevelZero.AI;

namespace Entanglement.Objects;

// Keeps NPC pools growing instead of respawning bodies they already hold.
//
// While a lobby is up, a pool is switched to NoRespawn until it holds
// MaxPoolSize objects. At that point its original mode comes back (an
// Eternal pool becomes CapacityDeath). Past FreeBodiesAt the oldest
// bodies are fizzled.
//
// A pool whose prefab has no AIBrain is never flipped here, unless it
// is a turret pool.
public static class NpcPoolGuard
{
    // The pool size up to which a pool is kept growing.
    const int MaxPoolSize = 32;

    // Above this number of objects in a pool, the oldest ones fizzle.
    const int FreeBodiesAt = 24;

    // Respawns of one pool within the counting window that mark it as
    // storming, and how long it stays marked.
    const int StormRespawns = 8;
    const float StormHold = 10f;

    /// <summary>
    /// Keyed by the pool's instance id. The first mode seen for a pool is kept here until the level
    /// is cleaned up, so later flips never overwrite it.
    /// </summary>
    static readonly Dictionary<int, PoolMode> original = new();
    /// <summary>
    /// Respawn counts per pool within the current 2 second window. The whole map is cleared when a
    /// new window starts.
    /// </summary>
    static readonly Dictionary<int, int> recentRespawns = new();
    static readonly Dictionary<int, float> stormUntil = new();
    static float windowStart;
    /// <summary>
    /// The storm warning is written once per level, not once per pool.
    /// </summary>
    static bool warnedStorm;

    // A pool that respawned its bodies many times within a short window
    // stays marked for a while.
    public static bool Storming(Pool pool)
    {
        try
        {
            // Unity's null check covers a destroyed pool. The catch covers an il2cpp object that
            // can no longer be reached, and either case counts as not storming.
            if (!pool) return false;
            if (!stormUntil.TryGetValue(pool.GetInstanceID(), out var until)) return false;
            return Time.unscaledTime < until;
        }
        catch { return false; }
    }

    public static void OnSceneCleanup()
    {
        // Instance ids can be reused after a scene change, so every per-pool map is cleared here.
        original.Clear();
        recentRespawns.Clear();
        stormUntil.Clear();
        warnedStorm = false;
        npcPools.Clear();
        nextSweep = 0f;
    }

    // Every pool that has been seen holding NPCs, so the sweep knows
    // which pools to look through.
    static readonly List<Pool> npcPools = new();

    /// <summary>
    /// Linear scan with Unity equality, so the same pool is only added once. The list stays small
    /// because only pools holding NPCs are remembered.
    /// </summary>
    static void Remember(Pool pool)
    {
        for (var i = 0; i < npcPools.Count; i++)
            if (npcPools[i] == pool) return;
        npcPools.Add(pool);
    }

    // On the host, registers active NPCs in the known pools that were
    // spawned but never registered. Turrets take their own route.

    static float nextSweep;
    const float SweepInterval = 3f;
    const float SettleBeforeSweep = 1f;

    public static void Tick()
    {
        if (!(SteamIntegration.hasLobby && Node.isServer)) return;
        if (SceneLoader.loading) return;
        // Runs at most once every SweepInterval seconds of real time, whatever the time scale.
        if (Time.realtimeSinceStartup < nextSweep) return;
        nextSweep = Time.realtimeSinceStartup + SweepInterval;

        var registered = 0;
        // Walks backwards so that RemoveAt on a destroyed pool does not skip the next entry.
        for (var p = npcPools.Count - 1; p >= 0; p--)
        {
            var pool = npcPools[p];

            bool alive;
            // The cast runs Unity's alive check. A throw counts as destroyed.
            try { alive = (bool)pool; }
            catch { alive = false; }
            if (!alive) { npcPools.RemoveAt(p); continue; }

            Il2CppSystem.Collections.Generic.List<Poolee> spawned;
            try { spawned = pool._spawnedObjects; }
            catch { continue; }
            if (spawned == null) continue;

            for (var i = 0; i < spawned.Count; i++)
            {
                try
                {
                    var poolee = spawned[i];
                    if (!poolee) continue;
                    var go = poolee.gameObject;
                    if (!go.activeInHierarchy) continue;
                    // Already registered: the common case.
                    if (PooleeSyncable._Cache.Get(go)) continue;
                    // A body spawned less than SettleBeforeSweep seconds ago, in game time, is
                    // left alone. The spawn route may still register it.
                    if (Time.time - poolee.timeSpawned < SettleBeforeSweep) continue;

                    if (TurretSync.IsTurret(go))
                    {
                        TurretSync.BindByPlace(go);
                        // BindByPlace reports nothing back, so success is judged by whether a
                        // registration now exists.
                        if (PooleeSyncable._Cache.Get(go)) registered++;
                        continue;
                    }

                    // Everything else goes through the same registration
                    // that host spawns use.
                    if (InstantiatePatch.RegisterHostSpawn(go)) registered++;
                }
                catch { }
            }
        }

        if (registered > 0)
            NpcTrace.Log("pool sweep registered " + registered + " NPC(s) that had never been sent to anyone");
    }

    // Called from the Pool.Spawn postfix, tagged with whether this one
    // is a fresh instance or the same body coming back out of OnDespawn.
    public static void OnNpcSpawned(Pool pool, bool respawn)
    {
        if (!pool || !SteamIntegration.hasLobby) return;
        Remember(pool);

        try
        {
            var id = pool.GetInstanceID();
            var current = pool.mode;
            // Only the first mode seen is stored. The pool is switched to NoRespawn right after
            // this, and storing later modes would lose the real original.
            if (!original.ContainsKey(id)) original[id] = current;

            var pooled = pool._pooledObjects;
            // A null pooled list counts as an empty pool, so the pool is still switched to grow.
            var count = pooled != null ? pooled.Count : 0;

            // Grow while there is room.
            if (count < MaxPoolSize && current != PoolMode.NoRespawn)
            {
                pool.mode = PoolMode.NoRespawn;
                NpcTrace.Log("pool " + pool.name + " (" + count + " NPCs) grows now instead of " + current);
            }
            else if (count >= MaxPoolSize && current == PoolMode.NoRespawn && original[id] != PoolMode.NoRespawn)
            {
                // Reaching the ceiling restores the original mode.
                var restore = original[id] == PoolMode.Eternal ? PoolMode.CapacityDeath : original[id];
                pool.mode = restore;
                EntangleLogger.Warn("[NpcPool] " + pool.name + " reached " + count + " NPCs, now " + restore);
            }

            // Runs on every spawn at or above 24, even while the pool is still growing toward 32.
            if (count >= FreeBodiesAt)
                CorpseCleanup.FizzleOldestOf(pool);

            // The same body coming back again and again within a short
            // window is counted as a storm.
            if (respawn) CountRespawn(pool, id);
        }
        catch { }
    }

    static void CountRespawn(Pool pool, int id)
    {
        var now = Time.unscaledTime;
        // A fixed 2 second window that resets all pools at once. It is not a sliding window per
        // pool. For example, 8 respawns within one window set the mark for 10 seconds from the
        // eighth.
        if (now - windowStart > 2f) { windowStart = now; recentRespawns.Clear(); }
        recentRespawns.TryGetValue(id, out var count);
        recentRespawns[id] = ++count;
        if (count >= StormRespawns) stormUntil[id] = now + StormHold;
        // Fires at exactly 15 so the warning is written once, even when counting goes on past it.
        if (count == 15 && !warnedStorm)
        {
            warnedStorm = true;
            EntangleLogger.Warn("[NpcPool] " + pool.name + " respawned NPCs " + count
                + " times in 2 seconds (mode " + pool.mode + "). Something is taking them back as fast as they spawn.");
        }
    }

    // Pools that were part of the level from the start get their size
    // check and their registration here once the level is built. Only
    // the host does this.
    public static void OnSceneReady()
    {
        if (!(SteamIntegration.hasLobby && Node.isServer)) return;
        try
        {
            var pools = Object.FindObjectsOfType<Pool>();
            if (pools == null) return;
            for (var n = 0; n < pools.Length; n++)
            {
                var pool = pools[n];
                try
                {
                    if (!pool || !pool.Prefab) continue;
                    // Pools without a brain are skipped, except turret
                    // pools.
                    if (!pool.Prefab.GetComponentInChildren<AIBrain>(true) && !TurretSync.IsTurret(pool.Prefab)) continue;
                    // respawn is false, so pools found at level start never add to the storm
                    // count.
                    OnNpcSpawned(pool, false);
                    // Objects the pool already spawned are registered now.
                    RegisterSpawned(pool);
                }
                catch { }
            }
        }
        catch { }
    }

    static void RegisterSpawned(Pool pool)
    {
        var spawned = pool._spawnedObjects;
        if (spawned == null) return;
        for (var i = 0; i < spawned.Count; i++)
        {
            try
            {
                var poolee = spawned[i];
                if (!poolee || !poolee.gameObject.activeInHierarchy) continue;
                // The return value is ignored here. A body that fails to register is picked up by
                // the later sweeps in Tick.
                InstantiatePatch.RegisterHostSpawn(poolee.gameObject);
            }
            catch { }
        }
    }
}
