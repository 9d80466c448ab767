/*
 * Reproduces on clients an object the host spawned, so that its rigidbodies get the same object
 * ids as on the host. HandleMessage decodes the id, body count, transform and title, marks the id
 * as being built and starts RegisterAndSpawn as a coroutine. RegisterAndSpawn reuses a live object
 * already registered under that id, or runs Create once per id, keeping NpcPending's build and
 * create marks balanced in its finally block. Create instantiates from the pool, waits up to a
 * second for the body count to match the host's, then binds bodies to consecutive ids and attaches
 * the pooled syncable.
 */
using System;
using System.Text;
using Entanglement.Data;
using Entanglement.Exceptions;
using Entanglement.Extensions;
using Entanglement.Objects;
using Entanglement.Patching;
using MelonLoader;
using StressLevelZero.Data;
using StressLevelZero.Pool;
using UnityEngine;
using NpcTrace = Entanglement.Objects.NpcTrace;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class SpawnClientMessageHandler : NetworkMessageHandler<SpawnClientMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.SpawnClient;

        public override NetworkMessage CreateMessage(SpawnClientMessageData data)
        {
            var message = new NetworkMessage();

            var titleBytes = Encoding.UTF8.GetBytes(data.title);
            // Layout: body count (1 byte), spawn id (2 bytes), transform (SimplifiedTransform.Size
            // bytes), then the UTF-8 title filling the rest with no length prefix.
            message.messageData = new byte[3 + titleBytes.Length + SimplifiedTransform.Size];

            var index = 0;

            message.messageData[index++] = data.rbCount;

            // spawn id
            message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.spawnId), ref index);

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

            // Only clients build from this message; a server receiving it throws
            // ExpectedClientException.
            if (!Node.isServer)
            {
                int index = 0;

                var rb_count = message.messageData[index++];

                var id = BitConverter.ToUInt16(message.messageData, index);
                index += 2; // (for uint16)

                byte[] transformBytes = new byte[SimplifiedTransform.Size];
                for (int i = 0; i < transformBytes.Length; i++)
                    transformBytes[i] = message.messageData[index++];

                // The title is whatever follows the transform, so its length comes from the total
                // message length.
                int length = message.messageData.Length - index;
                byte[] titleBytes = new byte[length];
                for (int i = 0; i < length; i++)
                    titleBytes[i] = message.messageData[index++];
                var title = Encoding.UTF8.GetString(titleBytes);

                var transform = SimplifiedTransform.FromBytes(transformBytes);

                // Marked before the coroutine starts; RegisterAndSpawn's finally clears it unless
                // an existing object was reused.
                Objects.NpcPending.BeginBuild(id);

                MelonCoroutines.Start(RegisterAndSpawn(title, transform.position, transform.rotation.ExpandQuat(), id, rb_count));
                return;
            }
            throw new ExpectedClientException();
        }

        // Two messages for the same spawn id can arrive a frame apart, or this spawn can race one already being built
        internal static System.Collections.IEnumerator RegisterAndSpawn(string title, Vector3 position, Quaternion rotation, ushort id, byte rbCount)
        {
            // Set when an existing object took the spawn; EndBuild is then skipped in the finally
            // block.
            bool handedToReuse = false;
            // Set only after TryBeginCreate succeeds, so EndCreate is called only for a create
            // mark this coroutine owns.
            bool creatingHere = false;
            try
            {
                if (PooleeSyncable._PooleeLookup.TryGetValue(id, out var existing))
                {
                    bool alive;
                    // Any exception while touching the existing object counts as not alive, so the
                    // spawn falls through to a fresh build.
                    try
                    {
                        alive = existing && existing.gameObject;
                    }
                    catch
                    {
                        alive = false;
                    }

                    if (alive)
                    {
                        bool wasHidden = !existing.gameObject.activeInHierarchy;

                        // The existing object is reset to the new placement with the lobby owner
                        // as owner instead of instantiating a copy.
                        existing.OnSpawn(SteamIntegration.lobbyOwnerId, new SimplifiedTransform(position, rotation), id);

                        handedToReuse = true;

                        if (InstantiatePatch.IsSceneNpc(existing.gameObject))
                            NpcTrace.Log($"spawn #{id} {title} already here, {(wasHidden ? "brought back" : "reset")}");

                        yield break;
                    }
                }

                // Two of the same #id overlap each other.
                if (!Objects.NpcPending.TryBeginCreate(id))
                {
                    NpcTrace.Log($"spawn #{id} {title} is already being built here, not making a second copy");
                    yield break;
                }
                creatingHere = true;

                // Create is stepped by hand inside the try so its frames pass through this
                // coroutine and the finally block runs only once Create has finished or thrown.
                var build = Create(title, position, rotation, id, rbCount);
                while (build.MoveNext())
                    yield return build.Current;
            }
            finally
            {
                if (creatingHere)
                    Objects.NpcPending.EndCreate(id);

                if (!handedToReuse)
                    Objects.NpcPending.EndBuild(id);
            }
        }

        static System.Collections.IEnumerator Create(string title, Vector3 position, Quaternion rotation, ushort id, byte rbCount)
        {
            var newSpawn = SpawnableData.TryGetSpawnable(title);

            // The spawnable is looked up before these two frames and not again after them.
            yield return null;
            yield return null;

            // Some spawnables only register after a while, or only when first asked for
            // If it never shows up, the host has to send its asset bundle.
            if (!newSpawn)
            {
                Objects.NpcTrace.Log($"spawn #{id} {title} is not a spawnable here, asking the host for it");

                // Without a local spawnable, the id, placement and body count are handed to
                // CustomItemSync and nothing is built here.
                Sync.CustomItemSync.RequestItemForPoolSpawn(title, position, rotation, id, rbCount);
                yield break;
            }

            var scale = newSpawn.prefab.transform.localScale;

            // SpawnOverride is held true only while instantiating, and the finally resets it even
            // if the pool lookup or instantiation throws.
            Objects.SpawnManager.SpawnOverride = true;
            Poolee pooledItem;
            try
            {
                pooledItem = PoolManager.DynamicPools[title].InstantiatePoolee(position, rotation);

                // Position, rotation and the prefab's scale are set again after instantiation, and
                // the object is unparented and activated.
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

            float recount = 0f;
            // Polls each frame for up to one second of unscaled time until the local body count
            // equals the host's, stopping if the object is destroyed meanwhile.
            while (bodies.Length != rbCount && recount < 1f)
            {
                yield return null;
                recount += Time.unscaledDeltaTime;

                if (!pooledItem || !pooledItem.gameObject)
                    yield break;

                bodies = PooleeSyncable.SyncBodies(pooledItem.gameObject);
            }

            if (InstantiatePatch.IsSceneNpc(pooledItem.gameObject))
                NpcTrace.Log($"spawned #{id} {title} bodies here={bodies.Length} host={rbCount}");

            // Example: host 3 and local 5 binds 3 bodies; host 0 binds all local bodies; host 4
            // and local 2 binds 2.
            int bind = bodies.Length;
            if (rbCount > 0)
                bind = System.Math.Min(bodies.Length, rbCount);

            if (bodies.Length != rbCount)
                EntangleLogger.Warn($"[Spawn] {title} has {bodies.Length} bodies here but {rbCount} on the host; binding the first {bind}");

            // Bodies past bind stay unbound, and null bodies are skipped without updating lastId.
            for (ushort i = 0; i < bind; i++)
            {
                var rigidbody = bodies[i];
                if (!rigidbody)
                    continue;

                var gameObject = rigidbody.gameObject;

                // Body i is id + i, and ObjectSync.lastId has to end up kept above all of them
                ushort bodyId = (ushort)(i + id);

                var tfs = TransformSyncable.cache.GetOrAdd(gameObject);
                if (tfs)
                {
                    // Id changed, so re-register it under the new one
                    ObjectSync.MoveSyncable(tfs, bodyId);

                    // GetOrAdd creates its sync as its owner
                    // it now becomes the body the host sent and isn't ours anymore
                    tfs.ClearOwner();

                    tfs.TrySetStale(SteamIntegration.lobbyOwnerId);
                }
                else TransformSyncable.CreateSync(SteamIntegration.lobbyOwnerId, ComponentCacheExtensions.m_RigidbodyCache.GetOrAdd(gameObject), bodyId);

                // lastId ends at the id of the last non-null body bound; with id 100 and three
                // bodies it becomes 102.
                ObjectSync.lastId = bodyId;
            }

            // A spawnable with no rigidbodies never runs the loop above, so ids past the parent would be reissued.
            if (bind == 0)
                ObjectSync.lastId = id;

            var go = pooledItem.gameObject;

            var syncable = PooleeSyncable.Attach(go);

            // The pooled syncable takes the host's first id and body count, then claims every
            // TransformSyncable below it, inactive ones included.
            syncable.AssignId(id, System.Math.Min(rbCount, byte.MaxValue));
            syncable.BindTransforms(go.GetComponentsInChildren<TransformSyncable>(true));

            if (InstantiatePatch.IsSceneNpc(go))
                syncable.RestartLikeHost();

            if (TurretSync.IsTurret(go))
                TurretSync.DisableRemoteAi(go);
        }
    }
}
