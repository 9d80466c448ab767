using System;
using System.Collections.Generic;
using Entanglement.Extensions;
using Entanglement.Network;
using StressLevelZero.Interaction;
using StressLevelZero.Pool;
using UnityEngine;

namespace Entanglement.Objects
{
    /// <summary>
    /// The synced objects by network id, the ids the host hands out, and what the local player does
    /// to synced objects: taking hold of them, letting go, and pushing them.
    /// </summary>
    public static class ObjectSync
    {
        public static readonly Dictionary<ushort, Syncable> syncedObjects = new Dictionary<ushort, Syncable>();

        /// <summary>
        /// Syncs waiting for their id from the host, who answers by the slot.
        /// </summary>
        public static readonly List<Syncable> queuedSyncs = new List<Syncable>();

        /// <summary>
        /// The highest id given out or heard of in this level.
        /// </summary>
        public static ushort lastId;

        /// <summary>
        /// The syncable filed under the id; the caller tests for the kind it wants.
        /// </summary>
        public static bool TryGetSyncable(ushort id, out Syncable syncable)
        {
            return syncedObjects.TryGetValue(id, out syncable);
        }

        public static ushort GetNextObjectId()
        {
            return GetNextObjectIdBlock(1);
        }

        /// <summary>
        /// The first of count consecutive ids. Even an empty block takes one, so no two blocks
        /// start at the same id.
        /// </summary>
        public static ushort GetNextObjectIdBlock(int count)
        {
            count = Math.Max(count, 1);
            // 0 means no id, so a block that would run past the last id starts again from 1.
            if (lastId + count > ushort.MaxValue)
                lastId = 0;
            ushort first = (ushort)(lastId + 1);
            lastId = (ushort)(lastId + count);
            return first;
        }

        /// <summary>
        /// Files the syncable under a new id, leaving its old one.
        /// </summary>
        public static void MoveSyncable(Syncable syncable, ushort newId)
        {
            if (syncable.objectId != 0 && syncedObjects.TryGetValue(syncable.objectId, out Syncable old) && ReferenceEquals(old, syncable))
                syncedObjects.Remove(syncable.objectId);
            syncable.objectId = newId;
            if (newId != 0)
                syncedObjects[newId] = syncable;
        }

        /// <summary>
        /// Not null, not destroyed and not collected by the game; never throws.
        /// </summary>
        public static bool Live(UnityEngine.Object obj)
        {
            try
            {
                return obj;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A new level: its objects are new, and so are their ids.
        /// </summary>
        public static void OnSceneCleanup()
        {
            syncedObjects.Clear();
            queuedSyncs.Clear();
            lastId = 0;
        }

        /// <summary>
        /// A local hand, or a pull toward one, took hold of the object.
        /// </summary>
        public static void OnGripAttached(GameObject grabbed)
        {
            HolsterSync.OnLocalGrab(grabbed);
            // An NPC is carried whole: all its bones join the hand's queue.
            PooleeSyncable npc = LocalNpc(grabbed);
            if (npc)
            {
                npc.Hold(true);
                return;
            }
            TransformSyncable sync = LocalSync(grabbed);
            if (sync)
                sync.SendEnqueue();
            else
                CreateSync(grabbed);
        }

        /// <summary>
        /// Called before the hand lets go, while it still holds the object.
        /// </summary>
        public static void OnGripDetached(Hand hand)
        {
            OnForcePullCancelled(hand ? hand.m_CurrentAttachedObject : null);
        }

        /// <summary>
        /// A pull or a tool let go of the object before a hand took it.
        /// </summary>
        public static void OnForcePullCancelled(GameObject pulled)
        {
            PooleeSyncable npc = LocalNpc(pulled);
            if (npc)
            {
                npc.Hold(false);
                return;
            }
            TransformSyncable sync = LocalSync(pulled);
            if (sync)
                sync.SendDequeue();
        }

        /// <summary>
        /// A local fist or body part hit the object.
        /// </summary>
        public static void OnBodyPunched(GameObject punched)
        {
            Claim(LocalSync(punched));
        }

        /// <summary>
        /// The local rig ran into a loose body.
        /// </summary>
        public static void OnBodyContact(Rigidbody body)
        {
            Claim(body ? LocalSync(body.gameObject) : null);
        }

        /// <summary>
        /// The sync of the body the object belongs to, in a lobby and with an id.
        /// </summary>
        private static TransformSyncable LocalSync(GameObject part)
        {
            if (!SteamIntegration.hasLobby || !Live(part))
                return null;
            try
            {
                Rigidbody body = part.GetComponentInParent<Rigidbody>();
                TransformSyncable sync = body ? TransformSyncable.cache.Get(body.gameObject) : null;
                return sync && sync.objectId != 0 ? sync : null;
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("[ObjectSync] Could not look up a held object: " + e.Message);
                return null;
            }
        }

        private static PooleeSyncable LocalNpc(GameObject part)
        {
            return SteamIntegration.hasLobby && Live(part) ? PooleeSyncable.SyncedNpcOf(part.transform) : null;
        }

        /// <summary>
        /// The local player took hold of a body nobody syncs yet, and it is synced from here on. The
        /// host gives it its id and tells everyone; a client's waits in queuedSyncs for the id the
        /// host sends back for its slot.
        /// </summary>
        private static void CreateSync(GameObject part)
        {
            if (!SteamIntegration.hasLobby || Node.activeNode == null || !Live(part))
                return;
            Rigidbody body = part.GetComponentInParent<Rigidbody>();
            // The bodies the host would refuse: an NPC's and a broken prop's pieces.
            if (!body || ObjectBlacklist.IsBlacklisted(body.gameObject) || PooleeSyncable.IsNpcBody(body.transform) || BreakPieces.IsPiece(body.transform))
                return;
            Poolee poolee = body.GetComponentInParent<Poolee>();
            long me = SteamIntegration.currentUserId;
            var data = new TransformCreateMessageData { ownerId = me, objectPath = body.transform.GetFullPath(poolee ? poolee.name : null) };
            TransformSyncable sync;
            if (Node.isServer)
            {
                data.objectId = GetNextObjectId();
                sync = TransformSyncable.CreateSync(me, body, data.objectId);
            }
            else
            {
                sync = TransformSyncable.CreateSync(me, body, 0);
                data.callbackIndex = (ushort)queuedSyncs.Count;
                queuedSyncs.Add(sync);
            }
            sync.EnqueueOwner(me);
            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.TransformCreate, data);
            if (message != null)
                Node.activeNode.BroadcastMessage(NetworkChannel.Object, message.GetBytes());
        }

        /// <summary>
        /// A push takes a body nobody holds. The host decides: it takes its own claim at once and
        /// tells everyone, and a client's claim holds once the host's word comes back.
        /// </summary>
        private static void Claim(TransformSyncable sync)
        {
            if (!sync || sync.IsOwner() || sync.ownerQueue.Count > 0 || Node.activeNode == null)
                return;
            long me = SteamIntegration.currentUserId;
            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.SyncOwner,
                new SyncOwnerMessageData { objectId = sync.objectId, owner = me });
            if (message == null)
                return;
            if (Server.instance != null)
                sync.ForceOwner(me, true);
            Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, message.GetBytes());
        }
    }
}
