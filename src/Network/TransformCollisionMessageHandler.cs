/*
 * Tracks objects sitting in weapon slots across peers. A message with enabled false means an
 * object was slotted, so its rigidbody stops detecting collisions and the holder is recorded. A
 * message with enabled true turns collisions back on and forgets the holder. The server takes the
 * sender as the holder, applies the message itself and re-packs it for every other peer, while
 * clients take the holder from the relayed bytes. ReleaseHolder undoes every entry of one peer.
 */
using Entanglement.Extensions;
using Entanglement.Objects;
using StressLevelZero.Props.Weapons;
using StressLevelZero.Pool;
using System;
using System.Collections.Generic;
using UnityEngine;
using Console = System.Console;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class TransformCollisionMessageHandler : NetworkMessageHandler<TransformCollisionMessageData>
    {
        // Object id -> holder of the slotted object
        private static readonly Dictionary<ushort, long> holstered = new Dictionary<ushort, long>();

        public override byte? MessageIndex => BuiltInMessageType.TransformCollision;

        /// <summary>
        /// Unlike ReleaseHolder, this forgets the records without re-enabling collisions or telling
        /// HolsterSync.
        /// </summary>
        public static void Clear() => holstered.Clear();

        public static void ReleaseHolder(long holder)
        {
            // Ids are collected first and removed afterwards, because removing from a Dictionary
            // while a foreach walks it throws.
            List<ushort> releasedIds = new List<ushort>();
            foreach (var kv in holstered)
                if (kv.Value == holder)
                    releasedIds.Add(kv.Key);
            for (int i = 0; i < releasedIds.Count; i++)
            {
                holstered.Remove(releasedIds[i]);
                // Collisions come back only when the id still maps to a live TransformSyncable
                // with a rigidbody, but the record is removed either way.
                if (ObjectSync.TryGetSyncable(releasedIds[i], out Syncable sync)
                    && sync is TransformSyncable tSync && tSync && tSync.rb)
                    tSync.rb.detectCollisions = true;
            }
            HolsterSync.ReleaseHolder(holder);
        }

        // Whether an object belongs to a weapon slot, checking its pooled root too
        private static bool Holsterable(TransformSyncable sync)
        {
            // Any exception counts as slottable, so a failed lookup lets the slot message through
            // rather than dropping it.
            try
            {
                if (sync.GetComponentInChildren<WeaponSlot>(true) != null
                    || sync.GetComponentInParent<WeaponSlot>() != null)
                    return true;
                // Reached only when neither the object's children nor its parents carry a slot;
                // the root counts only if Poolee.Cache knows its GameObject.
                Transform root = sync.transform.root;
                return root && Poolee.Cache.Get(root.gameObject) != null
                    && root.GetComponentInChildren<WeaponSlot>(true) != null;
            }
            catch { return true; }
        }

        public override NetworkMessage CreateMessage(TransformCollisionMessageData data)
        {
            // The size is fixed at 11 bytes: object id (2), enabled (1) and holder (8). For id 7
            // slotted by holder H, that is the two bytes of 7, a 0, then H's eight bytes.
            NetworkMessage networkMessage = new NetworkMessage
            {
                messageData = new byte[2 + 1 + 8]
            };

            int offset = 0;
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.objectId), ref offset);
            networkMessage.messageData[offset++] = Convert.ToByte(data.enabled);
            // holder: who holds the object after a holstered reply (0 = nobody)
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.holder), ref offset);

            return networkMessage;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0) throw new IndexOutOfRangeException();

            int offset = 0;
            ushort id = BitConverter.ToUInt16(message.messageData, offset);
            offset += 2;
            bool enabled = Convert.ToBoolean(message.messageData[offset++]);

            // Only a client reads the holder the server relayed; the server uses the sender
            long holder = sender;
            // A server never reads these 8 bytes. A client uses them unless they are absent or 0,
            // in which case it falls back to the sender.
            if (Server.instance == null && message.messageData.Length >= offset + 8)
            {
                long declared = BitConverter.ToInt64(message.messageData, offset);
                if (declared != 0) holder = declared;
            }

            if (ObjectSync.TryGetSyncable(id, out Syncable syncableObject) && syncableObject is TransformSyncable sync)
            {
                if (enabled)
                {
                    if (sync.rb)
                        sync.rb.detectCollisions = true;
                    holstered.Remove(id);
                    HolsterSync.Unholstered(id);
                }
                else if (!Holsterable(sync))
                {
                    EntangleLogger.Debug("[Holster] Ignored a slot message for " + sync.name + ", which can't go in a slot");
                }
                else
                {
                    if (sync.rb)
                        sync.rb.detectCollisions = false;
                    // This overwrites any earlier holder, so a re-slot by another peer replaces
                    // the record.
                    holstered[id] = holder;
                    HolsterSync.Holstered(sync, holder);
                }
            }

            // don't send it back to the sender
            if (Server.instance != null)
            {
                // re-pack for the wire: the sender's claim isn't authoritative
                NetworkMessage relay = NetworkMessage.CreateMessage(
                    BuiltInMessageType.TransformCollision,
                    new TransformCollisionMessageData { objectId = id, enabled = enabled, holder = holder });
                // The relay runs even when the server has no syncable for the id or ignored the
                // request as unslottable.
                if (relay != null)
                    Server.instance.BroadcastMessageExcept(NetworkChannel.Object, relay.GetBytes(), sender);
            }
        }
    }

    /// <summary>
    /// The same payload serves both directions, but the holder a client sends is discarded, since
    /// the server replaces it with the sender.
    /// </summary>
    public class TransformCollisionMessageData : NetworkMessageData
    {
        public ushort objectId;
        public bool enabled;
        public long holder;
    }
}
