using System;
using System.Collections.Generic;
using Entanglement.Network;
using MelonLoader;
using UnityEngine;

namespace Entanglement.Objects
{
    /// <summary>
    /// Something every machine keeps in step under one network id, and who runs it: the first of
    /// the players holding it, else the last one who ran it.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public class Syncable : MonoBehaviour
    {
        /// <summary>
        /// 0 while the host has given it none.
        /// </summary>
        public ushort objectId;

        /// <summary>
        /// The owner as this machine sees it; 0 for nobody. It stays when the queue empties.
        /// </summary>
        public long staleOwner;

        /// <summary>
        /// The players holding it, in the order they took hold.
        /// </summary>
        public List<long> ownerQueue = new List<long>();

        /// <summary>
        /// Set on the one body of an NPC whose owner changes go to the NPC trace.
        /// </summary>
        public bool traceOwner;

        public Syncable(IntPtr intPtr) : base(intPtr) { }

        public bool IsOwner()
        {
            return staleOwner != 0 && staleOwner == SteamIntegration.currentUserId;
        }

        /// <summary>
        /// A player took hold of it: the first holder owns it, a later one waits behind.
        /// </summary>
        public void EnqueueOwner(long userId)
        {
            // The host echoes a request to its sender too, so a second one changes nothing.
            if (!ownerQueue.Contains(userId))
                ownerQueue.Add(userId);
            SetOwner(ownerQueue[0], "queue");
        }

        /// <summary>
        /// A player let go: the next holder owns it, or the last one keeps it.
        /// </summary>
        public void DequeueOwner(long userId)
        {
            ownerQueue.Remove(userId);
            if (ownerQueue.Count > 0)
                SetOwner(ownerQueue[0], "queue");
        }

        /// <summary>
        /// Sets the owner whoever holds it; clearQueue also lets go of every holder.
        /// </summary>
        public void ForceOwner(long owner, bool clearQueue)
        {
            if (clearQueue)
                ownerQueue.Clear();
            SetOwner(owner, "force");
        }

        /// <summary>
        /// Nobody owns or holds it, as for an object taking a new id.
        /// </summary>
        public void ClearOwner()
        {
            ownerQueue.Clear();
            SetOwner(0, "clear");
        }

        /// <summary>
        /// The owner, unless someone holds it.
        /// </summary>
        public void TrySetStale(long owner)
        {
            if (ownerQueue.Count == 0)
                SetOwner(owner, "stale");
        }

        /// <summary>
        /// The local player takes hold of it, here and for everyone.
        /// </summary>
        public void SendEnqueue()
        {
            EnqueueOwner(SteamIntegration.currentUserId);
            SendQueue(true);
        }

        /// <summary>
        /// The local player lets go of it, here and for everyone.
        /// </summary>
        public void SendDequeue()
        {
            DequeueOwner(SteamIntegration.currentUserId);
            SendQueue(false);
        }

        private void SendQueue(bool isAdd)
        {
            if (objectId == 0 || Node.activeNode == null)
                return;
            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.TransformQueue,
                new TransformQueueMessageData { userId = SteamIntegration.currentUserId, objectId = objectId, isAdd = isAdd });
            if (message != null)
                Node.activeNode.BroadcastMessage(NetworkChannel.Object, message.GetBytes());
        }

        private void SetOwner(long owner, string how)
        {
            long from = staleOwner;
            if (from == owner)
                return;
            staleOwner = owner;
            if (traceOwner)
                NpcTrace.Owner(this, from, owner, how);
            OnOwnerChanged();
        }

        protected virtual void OnOwnerChanged()
        {
        }

        /// <summary>
        /// A queued sync got its id from the host.
        /// </summary>
        public void RemoveFromQueue(ushort newId)
        {
            LeaveQueue();
            ObjectSync.MoveSyncable(this, newId);
        }

        /// <summary>
        /// Stops syncing it here: off the registry and the object.
        /// </summary>
        public void Cleanup()
        {
            Unregister();
            Destroy(this);
        }

        protected virtual void Unregister()
        {
            if (objectId != 0 && ObjectSync.syncedObjects.TryGetValue(objectId, out Syncable registered) && ReferenceEquals(registered, this))
                ObjectSync.syncedObjects.Remove(objectId);
            LeaveQueue();
            ownerQueue.Clear();
        }

        // The slot is emptied, not removed: the host answers by slot.
        private void LeaveQueue()
        {
            int slot = ObjectSync.queuedSyncs.FindIndex(queued => ReferenceEquals(queued, this));
            if (slot >= 0)
                ObjectSync.queuedSyncs[slot] = null;
        }

        private void OnDestroy()
        {
            Unregister();
        }
    }
}
