using System;
using System.Collections.Generic;
using Entanglement.Network;
using Entanglement.Representation;
using PuppetMasta;
using StressLevelZero.AI;

namespace Entanglement.Objects
{
    /// <summary>
    /// Every method catches its own exceptions, so a broken or half-destroyed NPC yields false,
    /// zero or no action instead of throwing into networking code.
    /// </summary>
    public static class NpcStateSync
    {
        // The host authors a body's life statistics: health, mental state
        // and locomotion state. Clients mirror them.

        // ===== Death =====

        /// <summary>
        /// Whether an AI is dead: either the brain or its puppet says so.
        /// </summary>
        public static bool IsDead(AIBrain brain)
        {
            try
            {
                if (brain == null) return false;
                // The brain is checked first; the puppet also counts, since either one can report
                // death.
                if (brain.isDead) return true;
                PuppetMaster pm = brain.puppetMaster;
                return pm != null && pm.isDead;
            }
            catch { return false; }
        }

        // ===== Frozen =====

        /// <summary>Whether a living body's puppet is frozen.</summary>
        public static bool IsFrozen(AIBrain brain)
        {
            try
            {
                // A dead body is never reported as frozen, so callers can treat the two states
                // separately.
                if (brain == null || brain.isDead) return false;
                PuppetMaster pm = brain.puppetMaster;
                return pm != null && pm.isFrozen;
            }
            catch { return false; }
        }

        /// <summary>
        /// Host: replays every active NPC to one user. A dead body is sent as a
        /// death event; a living one as its life statistics.
        /// </summary>
        /// <param name="userId">User to reply to.</param>
        /// <returns>Messages queued.</returns>
        public static int ReplayTo(long userId)
        {
            // Returns the number of messages queued to this user, counting death events and state
            // messages alike.
            if (!SteamIntegration.isHost || Node.activeNode == null) return 0;

            // A snapshot list, so a body that dies while we send cannot break it.
            List<PooleeSyncable> items = new List<PooleeSyncable>(PooleeSyncable._PooleeLookup.Values);

            int sent = 0;
            foreach (PooleeSyncable source in items)
            {
                // Inactive pooled objects are parked in the pool, not live NPCs, so nothing is
                // sent for them.
                if (source == null || source.gameObject == null || !source.gameObject.activeInHierarchy)
                    continue;
                AIBrain brain;
                // true includes inactive children, so a brain on a disabled child object is still
                // found.
                try { brain = source.GetComponentInChildren<AIBrain>(true); }
                catch { continue; }
                if (brain == null) continue;

                // A dead body gets only the death event; its statistics are not sent as well, so
                // the client never revives it by applying health.
                if (IsDead(brain))
                {
                    if (SendDeath(userId, source.id))
                        sent++;
                    continue;
                }

                // A body whose behaviour or health component is missing is skipped rather than
                // sent as zero health.
                if (!TryReadState(brain, out float health, out byte mental, out byte loco))
                    continue;
                NpcStateMessageData data = new NpcStateMessageData()
                {
                    spawnId = source.id,
                    health = health,
                    mentalState = mental,
                    locoState = loco,
                };
                NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.NpcState, data);
                if (message != null)
                {
                    Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, message.GetBytes());
                    sent++;
                }
            }
            return sent;
        }

        /// <summary>
        /// Host: a body is already dead where it was placed or spawned.
        /// Broadcasts its death to everyone.
        /// </summary>
        public static void PublishDeath(UnityEngine.GameObject go, ushort id)
        {
            // An id of 0 means no spawn id has been assigned, so no message is broadcast.
            if (!SteamIntegration.isHost || go == null || id == 0 || !SteamIntegration.hasLobby) return;

            AIBrain brain;
            try { brain = go.GetComponentInChildren<AIBrain>(true); }
            catch { return; }
            if (!IsDead(brain)) return;

            PooleeSyncable source = PooleeSyncable._Cache.Get(go);
            // The death is recorded on the syncable before broadcasting.
            if (source != null) source.NoteDeclaredDeath();

            SceneEventSync.SendEvent(SceneEventType.NpcDeath, go.transform, id, true);
            NpcTrace.Log("placed or spawned dead, told everyone: " + go.name + " #" + id);
        }

        /// <summary>Sends one NpcDeath to one user; the caller accounts for the queue.</summary>
        internal static bool SendDeath(long userId, ushort spawnId)
        {
            // Returning false means nothing was queued, so ReplayTo does not count it.
            if (spawnId == 0) return false;
            SceneEventMessageData data = new SceneEventMessageData()
            {
                eventType = SceneEventType.NpcDeath,
                arg = spawnId,
                objectPath = "#" + spawnId,
                replay = true,
            };
            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, data);
            if (message == null) return false;
            Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, message.GetBytes());
            return true;
        }

        /// <summary>Reads the life statistics off an AI's behaviour.</summary>
        private static bool TryReadState(AIBrain brain, out float hp, out byte mental, out byte loco)
        {
            // The out values are zeroed first so every failure path leaves defined values.
            hp = 0f;
            mental = 0;
            loco = 0;
            try
            {
                PuppetMasta.BehaviourBaseNav behaviour = brain.behaviour;
                if (behaviour == null) return false;
                SubBehaviourHealth health = behaviour.health;
                if (health == null) return false;
                hp = health.cur_hp;
                // The enums are narrowed to bytes for the wire; ApplyRemote casts them back the
                // same way.
                mental = (byte)behaviour.mentalState;
                loco = (byte)behaviour.locoState;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Clients: apply the host's statistics to the local body.</summary>
        public static void ApplyRemote(ushort spawnId, float health, byte mentalState, byte locoState)
        {
            // Ahead of the body existing locally: hold the statistics and
            // apply them when the body lands.
            if (NpcPending.HoldState(spawnId, health, mentalState, locoState))
                return;

            PooleeSyncable pooleeSync;
            if (!PooleeSyncable._PooleeLookup.TryGetValue(spawnId, out pooleeSync) || pooleeSync == null)
                return;

            AIBrain brain;
            try
            {
                brain = pooleeSync.GetComponentInChildren<AIBrain>(true);
            }
            catch { return; }
            if (brain == null) return;

            // isApplying stays set during every local setter below and is cleared in finally, even
            // on an early return or an exception.
            isApplying = true;
            try
            {
                PuppetMasta.BehaviourBaseNav behaviour = brain.behaviour;
                if (behaviour == null) return;

                // This is called before the health is set, so local death handling can tell a
                // host-driven death from a local one.
                SpawnManager.NoteHostDeath(pooleeSync);

                // Each setter has its own try, so a failed health write still lets the mental and
                // locomotion states apply.
                try { behaviour.SetCurHealth(health); }
                catch { }
                try
                {
                    behaviour.SwitchMentalState((PuppetMasta.BehaviourBaseNav.MentalState)mentalState);
                }
                catch (Exception switchMentalException)
                {
                    EntangleLogger.Warn("[NpcState] SwitchMentalState: " + switchMentalException.Message);
                }
                try
                {
                    PuppetMasta.BehaviourBaseNav.LocoState incoming =
                        (PuppetMasta.BehaviourBaseNav.LocoState)locoState;

                    // These two states give control to physics; putting them on a frozen or
                    // unposed body would detach it from what the host shows.
                    bool blocked = incoming == PuppetMasta.BehaviourBaseNav.LocoState.ANIMATED_UNCONTROLLED
                        || incoming == PuppetMasta.BehaviourBaseNav.LocoState.DISCONNECTED;

                    if (blocked && (IsFrozen(brain) || !pooleeSync.PoseArrived()))
                    {
                        // A frozen body, or one that has no pose yet, keeps its
                        // locomotion state.
                        NpcTrace.Throttled("frozen:" + pooleeSync.id, NpcTrace.FrozenSuppress,
                            "remote loco ignored, frozen by the AI: " + pooleeSync.gameObject.name
                            + " #" + pooleeSync.id + " " + incoming);
                    }
                    else
                    {
                        // The 0f and true arguments are passed on every remote apply.
                        behaviour.SwitchLocoState(incoming, 0f, true);
                    }
                }
                catch (Exception switchLocoStateException)
                {
                    EntangleLogger.Warn("[NpcState] SwitchLocoState: " + switchLocoStateException.Message);
                }
            }
            catch (Exception error)
            {
                EntangleLogger.Warn("[NpcState] Apply failed for " + spawnId + ": " + error.Message);
            }
            finally
            {
                isApplying = false;
            }
        }

        /// <summary>Set while applying remote statistics, to break echo loops.</summary>
        public static bool isApplying = false;
    }
}
