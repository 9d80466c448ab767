using Entanglement.Extensions;
using Entanglement.Objects;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class SyncOwnerMessageHandler : NetworkMessageHandler<SyncOwnerMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.SyncOwner;

        public override NetworkMessage CreateMessage(SyncOwnerMessageData data)
        {
            // The messageData array is initialized with zero bytes and then filled byte-ranges are
            // appended into messageData array.
            NetworkMessage message = new NetworkMessage() { messageData = new byte[10] };
            int index = 0;

            message.messageData = message.messageData.AddBytes(System.BitConverter.GetBytes(data.objectId), ref index);
            message.messageData = message.messageData.AddBytes(System.BitConverter.GetBytes(data.owner), ref index);

            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < 10)
                return;

            var offset = 0;
            var objectId = System.BitConverter.ToUInt16(message.messageData, offset);
            offset += 2;
            var owner = System.BitConverter.ToInt64(message.messageData, offset);

            if (!ObjectSync.TryGetSyncable(objectId, out var syncable) || syncable == null)
                return;

            // The server takes a claim only from the claimant itself, and not while others are
            // queued or when the claimant is the stale owner.
            if (Server.instance != null)
            {
                // A claimant that is queued behind others or is the stale owner is ignored without
                // a reply; it keeps its old view until the server speaks.
                if (owner != sender || syncable.ownerQueue.Count > 0 || syncable.staleOwner == owner)
                    return;

                syncable.ForceOwner(owner, true);
                // Broadcast to everyone, the claimant too, so it sees its claim confirmed.
                Server.instance.BroadcastMessage(NetworkChannel.Reliable, message.GetBytes());
                return;
            }

            // Clients only ever hear the server's word.
            if (sender != SteamIntegration.lobbyOwnerId) return;
            syncable.ForceOwner(owner, true);
        }
    }

    public class SyncOwnerMessageData : NetworkMessageData
    {
        public ushort objectId;
        public long owner;
    }
}
