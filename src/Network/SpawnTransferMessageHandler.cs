/*
 * Moves an already spawned pooled object to a new placement on clients, sent as a two-byte spawn
 * id followed by the transform. Clients look the id up in PooleeSyncable's lookup and call OnSpawn
 * with the lobby owner as owner; an unknown id is ignored, and a server receiving the message
 * throws ExpectedClientException.
 */
using Entanglement.Data;
using Entanglement.Exceptions;
using Entanglement.Extensions;
using Entanglement.Objects;
using UnityEngine;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class SpawnTransferMessageHandler : NetworkMessageHandler<SpawnTransferMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.SpawnTransfer;

        public override NetworkMessage CreateMessage(SpawnTransferMessageData data)
        {
            var message = new NetworkMessage();

            // Two bytes for the ushort spawn id, then SimplifiedTransform.Size bytes of transform.
            message.messageData = new byte[2 + SimplifiedTransform.Size];

            var index = 0;

            // spawn id
            message.messageData = message.messageData.AddBytes(System.BitConverter.GetBytes(data.spawnId), ref index);

            var transformBytes = data.transform.GetBytes();
            for (int i = 0; i < SimplifiedTransform.Size; i++)
                message.messageData[index++] = transformBytes[i];

            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                throw new System.IndexOutOfRangeException();

            if (!Node.isServer)
            {
                int index = 0;

                // The id is read in machine byte order, matching BitConverter.GetBytes on the
                // sending side.
                var spawnId = System.BitConverter.ToUInt16(message.messageData, index);
                index += 2;

                byte[] transformBytes = new byte[SimplifiedTransform.Size];
                for (int i = 0; i < transformBytes.Length; i++)
                    transformBytes[i] = message.messageData[index++];

                var transform = SimplifiedTransform.FromBytes(transformBytes);

                if (PooleeSyncable._PooleeLookup.TryGetValue(spawnId, out var syncable))
                {
                    // Unlike the SpawnClient reuse path, which passes the spawn id, this call
                    // passes 0 as the third argument.
                    syncable.OnSpawn(SteamIntegration.lobbyOwnerId, transform, 0);
                    return;
                }
            }
            else
                throw new ExpectedClientException();
        }
    }
}
