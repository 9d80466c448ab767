using System;

namespace Entanglement.Network
{
    /// <summary>
    /// One message: its type and its payload. On the wire the type byte comes first.
    /// </summary>
    public class NetworkMessage
    {
        public byte messageType;
        public byte[] messageData = new byte[0];

        /// <summary>
        /// The type byte and the current payload, so a payload edited after receipt is relayed as
        /// edited.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] bytes = new byte[messageData.Length + 1];
            bytes[0] = messageType;
            Buffer.BlockCopy(messageData, 0, bytes, 1, messageData.Length);
            return bytes;
        }

        /// <summary>
        /// The message the handler registered under type builds from data, or null when no handler
        /// is registered there.
        /// </summary>
        public static NetworkMessage CreateMessage(byte type, NetworkMessageData data)
        {
            NetworkMessageHandler handler = NetworkMessageRegistry.handlers[type];
            if (handler == null)
                return null;
            NetworkMessage message = handler.CreateFrom(data);
            if (message != null)
            {
                message.messageType = type;
                NetStats.CountBuilt(type, message.messageData.Length + 1);
            }
            return message;
        }
    }

    /// <summary>
    /// The fields a message is built from.
    /// </summary>
    public abstract class NetworkMessageData
    {
    }

    /// <summary>
    /// What the registry holds for every message type.
    /// </summary>
    public abstract class NetworkMessageHandler
    {
        /// <summary>
        /// The type byte this handler serves; null leaves it unregistered.
        /// </summary>
        public abstract byte? MessageIndex { get; }

        /// <summary>
        /// The sender is the Steam id of the peer the packet came from: the host, after a relay.
        /// </summary>
        public abstract void HandleMessage(NetworkMessage message, long sender);

        internal abstract NetworkMessage CreateFrom(NetworkMessageData data);
    }

    public abstract class NetworkMessageHandler<T> : NetworkMessageHandler where T : NetworkMessageData
    {
        public abstract NetworkMessage CreateMessage(T data);

        internal override NetworkMessage CreateFrom(NetworkMessageData data)
        {
            return CreateMessage((T)data);
        }
    }

    /// <summary>
    /// The Steam channel each kind of traffic travels on; only Unreliable may drop packets.
    /// </summary>
    public enum NetworkChannel : byte
    {
        Reliable,
        Unreliable,
        Object,
        Attack
    }

    /// <summary>
    /// The type byte of every built-in message. Every peer must have the same numbers, and 80 and 81
    /// belong to CompatMessageType.
    /// </summary>
    public static class BuiltInMessageType
    {
        public static byte Connection = 0;
        public static byte Disconnect = 1;
        public static byte Heartbeat = 2;
        public static byte ClientReady = 3;
        public static byte LevelChange = 4;
        public static byte IDCallback = 5;
        public static byte PlayerEvent = 6;
        public static byte PlayerAttack = 7;
        public static byte HandPose = 8;
        public static byte GripRadius = 9;
        public static byte GripEvent = 10;
        public static byte TransformCreate = 11;
        public static byte TransformSync = 12;
        public static byte TransformSyncBatch = 13;
        public static byte TransformQueue = 14;
        public static byte TransformCollision = 15;
        public static byte ObjectDestroy = 16;
        public static byte SpawnRequest = 17;
        public static byte SpawnClient = 18;
        public static byte SpawnTransfer = 19;
        public static byte SceneEvent = 20;
        public static byte NpcOwner = 21;
        public static byte NpcHealth = 22;
        public static byte NpcHit = 23;
        public static byte NpcState = 24;
        public static byte SyncOwner = 25;
        public static byte ClawTarget = 26;
        public static byte GunShot = 27;
        public static byte GunSlide = 28;
        public static byte GunRack = 29;
        public static byte MagazinePlug = 30;
        public static byte BalloonShot = 31;
        public static byte PowerPunch = 32;
        public static byte FlashlightState = 33;
        public static byte MonoMatState = 34;
        public static byte ZombieMode = 35;
        public static byte ZombieDiff = 36;
        public static byte ZombieLoadout = 37;
        public static byte ZombieStart = 38;
        public static byte FantasyChal = 39;
        public static byte FantasyDiff = 40;
        public static byte FantasyCount = 41;
        public static byte SlowMo = 42;
        public static byte VoiceData = 43;
        public static byte FileTransferBegin = 44;
        public static byte FileTransferChunk = 45;
        public static byte FileTransferEnd = 46;
        public static byte ItemSyncRequest = 47;
        public static byte ItemSyncUnavailable = 48;
        public static byte ItemSyncFileIncoming = 49;
        public static byte MapSyncRequest = 50;
        public static byte PlayermodelSyncRequest = 51;
        public static byte ThunderstoreOffer = 52;
        public static byte PlayerPose = 53;
    }
}
