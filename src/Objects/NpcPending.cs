using System;
using System.Collections.Generic;
using UnityEngine;
using Entanglement.Network;
using Entanglement.Extensions;

namespace Entanglement.Objects;

// Holds whatever is said about an object before its bodies exist on
// this side, for as long as its build is open.
//
// Ownership, health, state, death and despawn for an id that is being
// built are held, one entry per id, and applied in one pass when the
// build ends or times out. Only clients hold anything.
public static class NpcPending
{
    const float MaxBuildSeconds = 15f;

    static int heldCount;
    static int appliedCount;
    static int droppedCount;

    class Build
    {
        public int count;
        /// <summary>
        /// Time the build was last opened or re-entered. The 15 second timeout counts from here.
        /// </summary>
        public float since;
    }

    static readonly Dictionary<ushort, Build> building = new();
    static readonly Dictionary<ushort, Held> held = new();

    // Ids whose creation is in progress.
    static readonly HashSet<ushort> creating = new();
    public static void OnSceneCleanup()
    {
        building.Clear();
        held.Clear();
        creating.Clear();
    }

    /// <summary>
    /// Opens a build for an id, or re-enters one that is open. Anything
    /// held for the id so far is dropped.
    /// </summary>
    public static void BeginBuild(ushort id)
    {
        if (id == 0 || Node.isServer) return;
        // A new or re-entered build throws away older held messages, since they belonged to an
        // earlier bind of the same id.
        held.Remove(id);
        if (!building.TryGetValue(id, out var build))
        {
            build = new Build();
            building[id] = build;
        }
        // Counted so nested begins need the same number of ends. The build closes only when the
        // count returns to zero.
        build.count++;
        build.since = Time.realtimeSinceStartup;
    }

    public static void EndBuild(ushort id)
    {
        if (!building.TryGetValue(id, out var build)) return;
        build.count--;
        // Flush runs only when the last open begin has ended.
        if (build.count > 0) return;
        building.Remove(id);
        Flush(id);
    }

    public static bool TryBeginCreate(ushort id)
    {
        return creating.Add(id);
    }

    public static void EndCreate(ushort id)
    {
        creating.Remove(id);
    }

    public static bool Waiting(ushort id)
    {
        if (id == 0 || Node.isServer) return false;
        if (!building.TryGetValue(id, out var build)) return false;
        // A build open longer than 15 seconds is closed here and its held messages applied, so a
        // lost EndBuild cannot hold an id forever.
        if (Time.realtimeSinceStartup - build.since > MaxBuildSeconds)
        {
            building.Remove(id);
            Flush(id);
            return false;
        }
        return true;
    }

    // One entry per id rather than one per message, so a burst during a
    // long build costs one slot.
    static Held Get(ushort id)
    {
        if (!held.TryGetValue(id, out var entry))
        {
            entry = new Held();
            held[id] = entry;
        }
        // Counts held messages, not entries.
        heldCount++;
        return entry;
    }

    // False means apply now.
    public static bool HoldOwner(ushort id, long owner, long sender, bool fighting, ushort seq, bool proposal)
    {
        if (!Waiting(id)) return false;
        var entry = Get(id);
        // An older move does not overwrite a newer one; proposals carry
        // no usable sequence and always replace.
        if (entry.hasOwner && !entry.ownerProposal && !proposal && (short)(seq - entry.ownerSeq) < 0) return true;
        entry.hasOwner = true;
        entry.owner = owner;
        entry.ownerSender = sender;
        entry.fighting = fighting;
        entry.ownerSeq = seq;
        entry.ownerProposal = proposal;
        return true;
    }

    public static bool HoldState(ushort id, float health, byte mental, byte loco)
    {
        if (!Waiting(id)) return false;
        var entry = Get(id);
        entry.hasState = true;
        entry.stateHealth = health;
        entry.mental = mental;
        entry.loco = loco;
        return true;
    }

    public static bool HoldHealth(ushort id, float health)
    {
        if (!Waiting(id)) return false;
        var entry = Get(id);
        entry.hasHealth = true;
        entry.health = health;
        return true;
    }

    public static bool HoldDeath(ushort id)
    {
        if (!Waiting(id)) return false;
        Get(id).dead = true;
        return true;
    }

    public static bool HoldDespawn(ushort id)
    {
        if (!Waiting(id)) return false;
        Get(id).despawned = true;
        return true;
    }

    static void Flush(ushort id)
    {
        if (!held.TryGetValue(id, out var h)) return;
        held.Remove(id);

        // Nothing is applied when the object never got built, or is no longer live. The held entry
        // was already removed above.
        if (!PooleeSyncable._PooleeLookup.TryGetValue(id, out var sync) || !ObjectSync.Live(sync))
        {
            droppedCount++;
            NpcTrace.Log("held messages for #" + id + " dropped, it was never built here");
            return;
        }

        // A death replaces any held state and health. Owner and despawn are still applied after
        // it.
        if (h.dead)
        {
            try { SceneEventSync.ApplyNpcEvent(SceneEventType.NpcDeath, id, null); }
            catch (Exception ex) { EntangleLogger.Debug("[NpcPending] death for #" + id + ": " + ex.Message, ConsoleColor.White); }
        }
        else
        {
            // State and health before owner.
            if (h.hasState)
            {
                try { NpcStateSync.ApplyRemote(id, h.stateHealth, h.mental, h.loco); }
                catch (Exception ex) { EntangleLogger.Debug("[NpcPending] state for #" + id + ": " + ex.Message, ConsoleColor.White); }
            }
            if (h.hasHealth)
            {
                try { sync.ApplyHealth(h.health); }
                catch (Exception ex) { EntangleLogger.Debug("[NpcPending] health for #" + id + ": " + ex.Message, ConsoleColor.White); }
            }
        }
        // Owner goes after state and health, whether or not the NPC is dead.
        if (h.hasOwner)
        {
            try { PooleeSyncable.ApplyOwnerMessage(id, h.owner, h.ownerSender, h.fighting, h.ownerSeq, h.ownerProposal); }
            catch (Exception ex) { EntangleLogger.Debug("[NpcPending] owner for #" + id + ": " + ex.Message, ConsoleColor.White); }
        }
        // Despawn goes last so it acts on an object that is already up to date.
        if (h.despawned)
        {
            try { SceneEventSync.ApplyNpcEvent(SceneEventType.NpcDespawn, id, null); }
            catch (Exception ex) { EntangleLogger.Debug("[NpcPending] despawn for #" + id + ": " + ex.Message, ConsoleColor.White); }
        }

        appliedCount++;
        NpcTrace.Log("applied held messages to #" + id + ":"
            + (h.dead ? " death" : "") + (h.hasState ? " state" : "")
            + (h.hasHealth ? " health" : "") + (h.hasOwner ? " owner=" + h.owner : "")
            + (h.despawned ? " despawn" : ""));
    }

    public static string Summary()
    {
        return "held " + heldCount + ", applied to " + appliedCount + " NPC(s), dropped " + droppedCount;
    }

    class Held
    {
        // Last transfer seen.
        public bool hasOwner;
        public long owner;
        public long ownerSender;
        public bool fighting;
        public ushort ownerSeq;
        public bool ownerProposal;

        public bool hasState;
        public float stateHealth;
        public byte mental;
        public byte loco;

        public bool hasHealth;
        public float health;

        public bool dead;
        public bool despawned;
    }
}
