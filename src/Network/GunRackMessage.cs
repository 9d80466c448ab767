/*
 * Two small gun messages: one names a gun to hang on a rack and hands its id to GunRackSync.Apply,
 * the other sends one pump or bolt step with a value byte to GunSlideSync.Apply. Only the slide
 * handler relays, and only when this machine is the server, to everyone except the sender on the
 * object channel.
 */
using System;
using Entanglement.Patching;

namespace Entanglement.Network
{
    // Hanging a gun on a wall rack.
    [Net.SkipHandleOnLoading]
    public class GunRackMessageHandler : NetworkMessageHandler<GunRackMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.GunRack;

        public override NetworkMessage CreateMessage(GunRackMessageData data)
            => new NetworkMessage { messageData = BitConverter.GetBytes(data.gunId) };

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // Two bytes are the whole payload; this handler applies the gun id and does not relay.
            if (message.messageData == null || message.messageData.Length < 2)
                return;

            GunRackSync.Apply(BitConverter.ToUInt16(message.messageData, 0));
        }
    }

    public class GunRackMessageData : NetworkMessageData
    {
        public ushort gunId;
    }

    // One step of the pump / bolt action -- see GunSlideSync.
    [Net.SkipHandleOnLoading]
    public class GunSlideMessageHandler : NetworkMessageHandler<GunSlideMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.GunSlide;

        // [gunId:2][step:1][value:1]
        public override NetworkMessage CreateMessage(GunSlideMessageData data)
        {
            var m = new NetworkMessage { messageData = new byte[4] };
            m.messageData[0] = (byte)(data.gunId & 0xFF);
            m.messageData[1] = (byte)(data.gunId >> 8);
            // The step is stored as a single byte, so only its low eight bits travel.
            m.messageData[2] = (byte)data.step;
            m.messageData[3] = data.value;
            return m;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < 4)
                return;

            var gunId = (ushort)(message.messageData[0] | (message.messageData[1] << 8));
            GunSlideSync.Apply(gunId, (GunSlideSync.Step)message.messageData[2], message.messageData[3]);

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Object, message.GetBytes(), sender);
        }
    }

    public class GunSlideMessageData : NetworkMessageData
    {
        public ushort gunId;
        public GunSlideSync.Step step;
        public byte value;
    }
}
