using System;
using System.Collections.Generic;
using Entanglement.Network;
using StressLevelZero.Interaction;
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
            TransformSyncable sync = LocalSync(grabbed);
            if (sync)
                sync.SendEnqueue();
        }

        /// <summary>
        /// Called before the hand lets go, while it still holds the object.
        /// </summary>
        public static void OnGripDetached(Hand hand)
        {
            TransformSyncable sync = hand ? LocalSync(hand.m_CurrentAttachedObject) : null;
            if (sync)
                sync.SendDequeue();
        }

        /// <summary>
        /// A pull or a tool let go of the object before a hand took it.
        /// </summary>
        public static void OnForcePullCancelled(GameObject pulled)
        {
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
