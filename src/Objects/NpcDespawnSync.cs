using UnityEngine;
using System.Collections.Generic;
using Entanglement.Network;
using Entanglement.Patching;

namespace Entanglement.Objects;

// Tells clients when a synced scene NPC is deactivated on this side.
//
// Every registered NPC is polled every 0.5s; one that was active and is
// no longer is announced as a despawn.
public static class NpcDespawnSync
{
    const float CheckInterval = 0.5f;
    static float nextCheck;

    // How many not yet classified ids are classified per pass.
    const int ClassifyPerPass = 8;

    public static void OnSceneCleanup()
    {
        // Keyed by sync id. Ids are reused across levels, so both maps must be cleared here.
        wasActive.Clear();
        isNpc.Clear();
        nextCheck = 0f;
    }

    static readonly Dictionary<ushort, bool> wasActive = new();

    // Only NPCs are announced. The rest of the level's objects are left
    // alone.
    static readonly Dictionary<ushort, bool> isNpc = new();

    static readonly List<PooleeSyncable> scratch = new();

    public static void Tick()
    {
        if (!SteamIntegration.hasLobby) return;
        if (Server.instance == null) return;
        var now = Time.realtimeSinceStartup;
        if (now < nextCheck) return;
        nextCheck = now + CheckInterval;

        // Classifying every id at once is expensive, so only a few new
        // ids are classified per pass. Known ids are free.
        var budget = ClassifyPerPass;
        scratch.Clear();
        // Copied into a list first, so the lookup can change during Tick without breaking the
        // loop.
        scratch.AddRange(PooleeSyncable._PooleeLookup.Values);
        foreach (var sync in scratch)
        {
            try
            {
                // Path-addressed NPCs are left out here. Id 0 means no id has been assigned yet.
                if (!sync || sync.id == 0 || sync.pathAddressed) continue;
                if (!isNpc.TryGetValue(sync.id, out var npc))
                {
                    // Ids over budget are skipped on this pass and looked at on a later one. Their
                    // active state is not recorded until they are classified.
                    if (budget <= 0) continue;
                    budget--;
                    npc = InstantiatePatch.IsSceneNpc(sync.gameObject);
                    isNpc[sync.id] = npc;
                }
                if (!npc) continue;

                var active = sync.gameObject.activeInHierarchy;
                wasActive.TryGetValue(sync.id, out var was);
                // An id seen for the first time counts as having been inactive, so a body that is
                // already inactive is not announced.
                wasActive[sync.id] = active;
                // Only the active-to-inactive edge is announced.
                if (was && !active)
                {
                    SceneEventSync.SendEvent(SceneEventType.NpcDespawn, sync.transform, sync.id);
                    NpcTrace.Log("despawned " + NpcTrace.Name(sync.gameObject) + " #" + sync.id + ", told clients");
                }
            }
            catch { }
        }
        scratch.Clear();
    }
}
