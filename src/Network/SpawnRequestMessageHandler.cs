/*
 * Lets a client ask the host to spawn a pooled object by title. The host decodes the placement and
 * title, then RegisterAndSpawn instantiates the object, reserves a block of object ids for its
 * rigidbodies, binds them with the lobby owner as owner and broadcasts a SpawnClient message so
 * clients rebuild it under the same ids. When the title is not a local spawnable, the item is
 * requested from the asking client instead.
 */
using System;
using System.Text;
using Entanglement.Data;
using Entanglement.Exceptions;
using Entanglement.Extensions;
using Entanglement.Objects;
using MelonLoader;
using StressLevelZero.Data;
using StressLevelZero.Pool;
using UnityEngine;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class SpawnRequestMessageHandler : NetworkMessageHandler<SpawnRequestMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.SpawnRequest;

        public override NetworkMessage CreateMessage(SpawnRequestMessageData data)
        {
            var message = new NetworkMessage();

            var titleBytes = Encoding.UTF8.GetBytes(data.title);
            // Layout: transform (SimplifiedTransform.Size bytes) first, then the UTF-8 title
            // filling the rest with no length prefix.
            message.messageData = new byte[titleBytes.Length + SimplifiedTransform.Size];

            var index = 0;

            var transformBytes = data.transform.GetBytes();
            for (int i = 0; i < SimplifiedTransform.Size; i++)
                message.messageData[index++] = transformBytes[i];

            for (int i = 0; i < titleBytes.Length; i++)
                message.messageData[index++] = titleBytes[i];

            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            // Only the server acts on requests; a client receiving one throws
            // ExpectedServerException.
            if (Node.isServer)
            {
                int index = 0;

                byte[] transformBytes = new byte[SimplifiedTransform.Size];
                for (int i = 0; i < transformBytes.Length; i++)
                    transformBytes[i] = message.messageData[index++];

                int length = message.messageData.Length - index;
                byte[] titleBytes = new byte[length];
                for (int i = 0; i < length; i++)
                    titleBytes[i] = message.messageData[index++];
                var title = Encoding.UTF8.GetString(titleBytes);

                var transform = SimplifiedTransform.FromBytes(transformBytes);

                MelonCoroutines.Start(RegisterAndSpawn(title, transform, sender));
                return;
            }
            throw new ExpectedServerException();
        }

        /// <summary>
        /// requester defaults to 0, and with 0 a missing spawnable ends the coroutine without
        /// asking anyone.
        /// </summary>
        internal static System.Collections.IEnumerator RegisterAndSpawn(string title, SimplifiedTransform transform, long requester = 0)
        {
            var spawnable = SpawnableData.TryGetSpawnable(title);

            // The lookup result is taken before these two frames and is not refreshed after them.
            yield return null;
            yield return null;

            if (!spawnable)
            {
                if (requester != 0)
                    Sync.CustomItemSync.RequestItemForHostSpawn(requester, title, transform);
                yield break;
            }

            byte rb_count = 0;
            ushort head = 0;

            if (spawnable)
            {
                var position = transform.position;
                var rotation = transform.rotation.ExpandQuat();

                var scale = spawnable.prefab.transform.localScale;

                Objects.SpawnManager.SpawnOverride = true;
                Poolee pooledItem;
                try
                {
                    pooledItem = PoolManager.DynamicPools[title].InstantiatePoolee(position, rotation);
                    pooledItem.transform.position = position;
                    pooledItem.transform.rotation = rotation;
                    pooledItem.transform.localScale = scale;
                    pooledItem.transform.parent = null;
                    pooledItem.gameObject.SetActive(true);
                }
                finally
                {
                    Objects.SpawnManager.SpawnOverride = false;
                }

                var bodies = PooleeSyncable.SyncBodies(pooledItem.gameObject);

                // The count is capped at 255 to fit one byte; the id block is reserved for
                // bodies.Length ids, and the loop binds only the first rb_count.
                rb_count = (byte)System.Math.Min(bodies.Length, byte.MaxValue);

                // head is the first id of the block; body i gets head + i, so with head 40 and
                // three bodies the ids are 40, 41 and 42.
                head = Objects.ObjectSync.GetNextObjectIdBlock(bodies.Length);
                for (ushort i = 0; i < rb_count; i++)
                {
                    var rigidbody = bodies[i];
                    if (!rigidbody)
                        continue;

                    var gameObject = rigidbody.gameObject;

                    ushort id = (ushort)(i + head);

                    var tfs = TransformSyncable.cache.GetOrAdd(gameObject);
                    if (tfs)
                    {
                        // An existing sync is moved to the new id, then its owner is cleared and
                        // it is set stale for the lobby owner.
                        Objects.ObjectSync.MoveSyncable(tfs, id);
                        
                        tfs.ClearOwner();
                        tfs.TrySetStale(SteamIntegration.lobbyOwnerId);
                    }
                    else
                        TransformSyncable.CreateSync(SteamIntegration.lobbyOwnerId, ComponentCacheExtensions.m_RigidbodyCache.GetOrAdd(gameObject), id);

                    // lastId ends at the id of the last non-null body bound.
                    ObjectSync.lastId = id;
                }

                var go = pooledItem.gameObject;

                var syncable = PooleeSyncable.Attach(go);

                // The pooled syncable records head and the count clients will receive, then claims
                // every TransformSyncable below it, inactive ones included.
                syncable.AssignId(head, rb_count);
                syncable.BindTransforms(go.GetComponentsInChildren<TransformSyncable>(true));
            }

            // The transform is the one the request carried, so clients place the object exactly as
            // the host did.
            var data = new SpawnClientMessageData
            {
                rbCount = rb_count,
                spawnId = head,
                title = title,
                transform = transform
            };

            var msg = NetworkMessage.CreateMessage(BuiltInMessageType.SpawnClient, data);
            // Broadcast on the Object channel; clients decode it in SpawnClientMessageHandler and
            // bind the same head and count.
            Node.activeNode.BroadcastMessage(NetworkChannel.Object, msg.GetBytes());
        }
    }
}
