using Entanglement.Extensions;
using Entanglement.Objects;
using System;
using System.Text;

namespace Entanglement.Network
{
    // One world-state beat that belongs to the whole scene: the missile launching, a sword taken
    // off a display. Rides the reliable channel, carries a `replay` flag, and is ignored once
    // the receiver has moved past the scene it was fired in.
    [Net.HandleOnLoaded]
    public class SceneEventMessageHandler : NetworkMessageHandler<SceneEventMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.SceneEvent;

        public override NetworkMessage CreateMessage(SceneEventMessageData data)
        {
            NetworkMessage networkMessage = new NetworkMessage();

            byte[] PathData = Encoding.UTF8.GetBytes(data.objectPath);
            // Layout is eventType (1), arg (2), tag (2), replay (1), then the UTF-8 path with no
            // length prefix. A 3-byte path gives 9 bytes in all.
            networkMessage.messageData = new byte[1 + 2 + 2 + 1 + PathData.Length];

            // A sceneTag of 0 is filled in with the scene current at send time, so the wire tag is
            // 0 only when CurrentSceneTag itself returns 0.
            ushort tag = data.sceneTag != 0 ? data.sceneTag : SceneEventSync.CurrentSceneTag();

            int offset = 0;
            networkMessage.messageData[offset++] = (byte)data.eventType;
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.arg), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(tag), ref offset);
            networkMessage.messageData[offset++] = (byte)(data.replay ? 1 : 0);
            networkMessage.messageData = networkMessage.messageData.AddBytes(PathData, ref offset);

            return networkMessage;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // Only an empty payload is rejected here. Anything shorter than the 6-byte header
            // still throws when the fields are read.
            if (message.messageData.Length == 0) throw new IndexOutOfRangeException();

            int offset = 0;
            SceneEventType eventType = (SceneEventType)message.messageData[offset++];
            ushort arg = BitConverter.ToUInt16(message.messageData, offset);
            offset += 2;
            ushort tag = BitConverter.ToUInt16(message.messageData, offset);
            offset += 2;
            bool replay = (message.messageData[offset++] & 1) != 0;

            // The path runs to the end of the buffer, so it must stay the last field.
            byte[] KeyData = new byte[message.messageData.Length - offset];
            for (int i = 0; i < KeyData.Length; i++)
                KeyData[i] = message.messageData[offset++];
            string key = Encoding.UTF8.GetString(KeyData);

            // A beat fired in a scene that's already gone describes nothing here. 0 = sender didn't know.
            if (tag != 0 && tag != SceneEventSync.CurrentSceneTag())
                return;

            // Applied locally, telling the sync whether this client is the server
            SceneEventSync.ApplyRemoteEvent(eventType, arg, key, replay, Server.instance != null, sender);

            // This is reached only when the tag matched, so the server never relays a beat from
            // another scene. The original bytes go out unchanged, tag included.
            if (Server.instance != null)
            {
                byte[] messageData = message.GetBytes();
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, messageData, sender);
            }
        }
    }

    public class SceneEventMessageData : NetworkMessageData
    {
        public SceneEventType eventType;
        public ushort arg;
        public string objectPath;
        public ushort sceneTag; // the scene this beat happened in; 0 = unknown, apply anywhere
        public bool replay;
        /// <summary>
        /// CreateMessage does not write this field; it is receiver-side only.
        /// </summary>
        public long sender; // who sent it here; not sent on
    }
}
