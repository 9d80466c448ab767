using UnityEngine;
using Entanglement.Extensions;
using Entanglement.Network;
using System.Collections;
using System.Collections.Generic;
using StressLevelZero.AI;
using StressLevelZero.Pool;
using MelonLoader;

namespace Entanglement.Objects;

// Puts NPCs that already exist in the scene under id sync.
//
// The host scans its scene for AIBrains, finds the body each one acts
// through, registers its bodies and announces its hierarchy path as a
// scene event. A client resolves that path locally and binds the same
// bodies to the same ids.
//
// NPCs that came from a pool are left to the pool route.
public static class SceneNpcSync
{
    // How often we look for rigs the level placed after our first scan.
    const float ScanInterval = 3f;

    // How long a client keeps trying to resolve a path it cannot find yet.
    const float ResolveWindow = 10f;

    static float nextScan;
    static int mismatches;
    const int MaxAttempts = 5;

    static readonly HashSet<int> seen = new();
    static readonly Dictionary<int, int> attempts = new();

    public static void OnSceneCleanup()
    {
        seen.Clear();
        attempts.Clear();
        nextScan = 0f;
    }

    // Nothing is scanned while the host is alone, nor before the level
    // has been ready for this long.
    const float SettleTime = 5f;

    public static void Tick()
    {
        if (!(SteamIntegration.hasLobby && Node.isServer && Node.activeNode != null)) return;
        // Nothing is scanned with no remote players. Brains that appear meanwhile are found on a
        // later scan.
        if (Representation.PlayerRepresentation.RemoteCount == 0) return;
        if (Time.realtimeSinceStartup < nextScan) return;
        // The next scan time is set before the loading and settle checks, so those cases also wait
        // a full interval.
        nextScan = Time.realtimeSinceStartup + ScanInterval;
        if (SceneLoader.loading) return;
        if (SceneEventSync.SinceReady < SettleTime) return;

        var brains = CorpseCleanup.SceneBrains(1f);
        if (brains == null) return;

        for (var b = 0; b < brains.Length; b++)
        {
            try
            {
                var brain = brains[b];
                if (!brain || NpcStateSync.IsDead(brain)) continue;
                var brainId = brain.GetInstanceID();
                // seen holds brains that are done, whether they were bound, pooled or given up on.
                // Keyed by instance id, so it is cleared on level cleanup.
                if (seen.Contains(brainId)) continue;

                var root = NpcRoot(brain, out var why);
                if (root == null)
                {
                    // A brain with no reason given is final. One with a
                    // reason is looked at again, up to MaxAttempts times.
                    if (why == null) { seen.Add(brainId); continue; }
                    attempts.TryGetValue(brainId, out var tried);
                    attempts[brainId] = ++tried;
                    // Logged on the first and the last try only, so a rig that keeps failing
                    // writes two lines.
                    if (tried == 1 || tried >= MaxAttempts)
                        EntangleLogger.Debug("[SceneNpc] " + NpcTrace.Name(brain.gameObject)
                            + " not synced (" + why + ")" + (tried >= MaxAttempts ? ", giving up" : ", will look again"), System.ConsoleColor.White);
                    if (tried >= MaxAttempts) seen.Add(brainId);
                    continue;
                }

                seen.Add(brainId);
                // The brain is still marked seen when its root is already registered, so it is not
                // looked at again.
                if (PooleeSyncable._Cache.Get(root.gameObject)) continue;

                Register(root);
            }
            catch { }
        }
    }

    // Finds the body a brain is really acting through: the nearest
    // Poolee above it that is not from a pool and holds exactly one
    // brain and some bodies, or else the brain's own transform or its
    // parent when that holds exactly one brain and some bodies.
    static Transform NpcRoot(AIBrain brain, out string why)
    {
        why = null;
        for (var t = brain.transform; t; t = t.parent)
        {
            var poolee = Poolee.Cache.Get(t.gameObject);
            if (!poolee) continue;
            // Pooled NPCs are bound on the pool route. A null result here carries no reason, so
            // the brain is dropped for good.
            if (FromPool(poolee)) return null;
            if (t.GetComponentsInChildren<AIBrain>(true).Length == 1 &&
                t.GetComponentsInChildren<Rigidbody>(true).Length > 0)
                return t;
            // Only the nearest Poolee is checked. Returning here stops the walk from reaching a
            // larger parent Poolee.
            why = "placed pool prefab with several brains or no bodies";
            return null;
        }

        // Only the brain's own transform and its direct parent are tried, in that order.
        foreach (var candidate in new[] { brain.transform, brain.transform.parent })
        {
            if (!candidate) continue;
            if (candidate.GetComponentsInChildren<AIBrain>(true).Length == 1 &&
                candidate.GetComponentsInChildren<Rigidbody>(true).Length > 0)
                return candidate;
        }

        why = "no part of it has exactly one brain and some bodies";
        return null;
    }

    static bool FromPool(Poolee poolee)
    {
        // When the pool field cannot be read, the poolee is treated as pooled, which leaves it to
        // the pool route.
        try { return poolee.pool != null; }
        catch { return true; }
    }

    static void Register(Transform root)
    {
        var go = root.gameObject;
        var bodies = PooleeSyncable.SyncBodies(go);
        // The count has to fit in a byte because Bind and the path message carry it as one.
        if (bodies.Length == 0 || bodies.Length > 255) return;

        // Takes a block of consecutive ids. Body i gets id + i, and the client does the same with
        // the count sent after the "|".
        var id = ObjectSync.GetNextObjectIdBlock(bodies.Length);
        var poolee = Bind(go, bodies, id, (byte)bodies.Length);

        SceneEventSync.SendEventPath(
            SceneEventType.NpcBind,
            go.transform.GetFullPath() + "|" + bodies.Length,
            id,
            true);

        // Queued after Bind so the PooleeSyncable the pose is for already exists.
        SpawnCatchUp.QueuePoseForEveryone(poolee);

        NpcTrace.Log("placed NPC " + go.name + " #" + id + " bodies=" + bodies.Length + " is synced now");

        // Sent after the bind event, so clients bind the rig before they hear of its death.
        NpcStateSync.PublishDeath(go, id);
    }

    // The whole bind, server and client. Body i takes id + i.
    static PooleeSyncable Bind(GameObject go, Rigidbody[] bodies, ushort id, byte count)
    {
        var owner = SteamIntegration.lobbyOwnerId;

        // A body that already has a sync is moved to its new id, loses
        // its owner and is set stale for the lobby owner. Everything
        // else gets a new sync.
        for (ushort i = 0; i < count; i++)
        {
            var rb = bodies[i];
            // A missing body still uses up its id, so the offsets stay the same as on the host.
            if (!rb) continue;
            var bodyId = (ushort)(id + i);

            var existing = TransformSyncable.cache.GetOrAdd(rb.gameObject);
            if (existing)
            {
                ObjectSync.MoveSyncable(existing, bodyId);
                existing.ClearOwner();
                existing.TrySetStale(owner);
            }
            else
            {
                TransformSyncable.CreateSync(owner, ComponentCacheExtensions.m_RigidbodyCache.GetOrAdd(rb.gameObject), bodyId);
            }

            // lastId ends at the highest id in the block.
            ObjectSync.lastId = bodyId;
        }

        var poolee = PooleeSyncable.Attach(go);
        // The messages that follow this bind travel on the path, not on
        // the id.
        poolee.pathAddressed = true;
        // AssignId comes after Attach and before BindTransforms, so the transforms are bound to a
        // poolee that already has its id.
        poolee.AssignId(id, count);
        poolee.BindTransforms(go.GetComponentsInChildren<TransformSyncable>(true));
        return poolee;
    }

    // Client side. Called from ProcessSceneEvent for NpcBind.
    public static void Apply(ushort id, string objectPath)
    {
        // Turret binds carry a place, not a child path, and go down
        // their own route.
        if (objectPath.Length > 1 && objectPath[0] == '~')
        {
            var parts = objectPath.Split('|');
            // Turret format: place|count|slot. A count that cannot be parsed drops the whole bind.
            if (parts.Length < 2 || !int.TryParse(parts[1], out var pcount)) return;
            // Older hosts send no slot.
            var slot = -1;
            if (parts.Length > 2 && !int.TryParse(parts[2], out slot)) slot = -1;
            TurretSync.ApplyPlaceBind(id, parts[0], pcount, slot);
            return;
        }
        var sep = objectPath.LastIndexOf('|');
        // The last "|" splits the path from the count, so a "|" inside the path survives. Example:
        // "A/B|x|3" gives path "A/B|x" and count 3.
        if (sep <= 0 || !int.TryParse(objectPath.Substring(sep + 1), out var count) || count <= 0 || count > 255) return;
        var path = objectPath.Substring(0, sep);

        // The build is opened before the coroutine yields even once, so messages that arrive
        // during resolution are held.
        NpcPending.BeginBuild(id);
        MelonCoroutines.Start(CoApply(id, path, count));
    }

    static IEnumerator CoApply(ushort id, string path, int count)
    {
        try
        {
            var resolve = CoResolveAndBind(id, path, count);
            // Driven by hand inside try/finally, so EndBuild runs even when the coroutine is
            // stopped or returns early.
            while (resolve.MoveNext())
                yield return resolve.Current;
        }
        finally
        {
            // Whatever the outcome, anything held for this id gets
            // decided now and whatever happens next goes straight in.
            NpcPending.EndBuild(id);
        }
    }

    static IEnumerator CoResolveAndBind(ushort id, string path, int count)
    {
        var scene = SceneEventSync.CurrentSceneTag();
        var waited = 0f;

        var target = TransformExtensions.GetFromFullPath(path);
        while (!target && waited < ResolveWindow)
        {
            var step = 0f;
            // Polls the path about every 0.25 seconds of unscaled time. Frames spent during
            // loading do not count toward ResolveWindow.
            while (step < 0.25f)
            {
                yield return null;
                // No clock while the level is reloading.
                if (!SceneLoader.loading) step += Time.unscaledDeltaTime;
            }
            waited += step;
            // A scene change stops the resolve, so the path is never bound in another level.
            if (SceneEventSync.CurrentSceneTag() != scene) yield break;
            target = TransformExtensions.GetFromFullPath(path);
        }

        if (!target) yield break;

        try
        {
            var go = target.gameObject;

            // Already bound on this side.
            if (PooleeSyncable._Cache.Get(go)) yield break;

            var bodies = PooleeSyncable.SyncBodies(go);

            // With unequal counts, only the shorter of the two is bound. Ids past it stay unused
            // on this side.
            var bind = System.Math.Min(bodies.Length, count);
            if (bind <= 0)
            {
                // No bodies on this side: the rig stays local.
                mismatches++;
                // mismatches is never reset by OnSceneCleanup, so after ten warnings no more are
                // written for the rest of the session.
                if (mismatches <= 10)
                    EntangleLogger.Warn("[SceneNpc] " + go.name + " has no bodies here, so it stays local");
                yield break;
            }
            if (bodies.Length != count)
            {
                mismatches++;
                if (mismatches <= 10)
                    EntangleLogger.Warn("[SceneNpc] " + go.name + " has " + bodies.Length + " bodies here but " + count + " on the host; binding the first " + bind);
            }

            Bind(go, bodies, id, (byte)bind);
            NpcTrace.Log("placed NPC " + go.name + " #" + id + " now follows the host");
        }
        catch (System.Exception ex)
        {
            EntangleLogger.Debug("[SceneNpc] Could not bind " + path + ": " + ex.Message, System.ConsoleColor.White);
        }
    }
}
