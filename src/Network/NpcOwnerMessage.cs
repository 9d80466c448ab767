/*
 * Defines three NPC messages addressed by a two-byte spawn id: ownership with a fighting flag,
 * sequence number and proposal flag; a health value; and one hit with attacker, damage and three
 * vectors. Each CreateMessage writes a fixed-size buffer through AddBytes with a running index,
 * and each HandleMessage rejects short payloads, decodes in the same order and passes the result
 * to PooleeSyncable or to the looked-up syncable. Health and hit messages are relayed by the
 * server to all but the sender on the reliable channel; ownership messages are handed on with the
 * sender's id and not relayed here.
 */
using Entanglement.Extensions;
using Entanglement.Objects;

namespace Entanglement.Network
{
    // An NPC's ownership changed, or a change was proposed.
    [Net.HandleOnLoaded]
    public class NpcOwnerMessageHandler : NetworkMessageHandler<NpcOwnerMessageData>
    {
        /// <summary>
        /// 14 bytes: 2 + 8 + 1 + 2 + 1, matching the layout below; HandleMessage drops anything
        /// shorter.
        /// </summary>
        private const int Size = 2 + 8 + 1 + 2 + 1;

        public override byte? MessageIndex => BuiltInMessageType.NpcOwner;

        // [spawnId:2][owner:8][fighting:1][seq:2][proposal:1]
        public override NetworkMessage CreateMessage(NpcOwnerMessageData data)
        {
            var m = new NetworkMessage { messageData = new byte[Size] };
            var i = 0;
            // AddBytes returns the array, reassigned each time, and i carried by ref is where the
            // plain byte writes that follow continue.
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.spawnId), ref i);
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.owner), ref i);
            m.messageData[i++] = (byte)(data.fighting ? 1 : 0);
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.seq), ref i);
            m.messageData[i++] = (byte)(data.proposal ? 1 : 0);
            return m;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < Size)
                return;

            var idx = 0;
            var spawnId = System.BitConverter.ToUInt16(message.messageData, idx); idx += 2;
            var owner = System.BitConverter.ToInt64(message.messageData, idx); idx += 8;
            var fighting = message.messageData[idx++] != 0;
            var seq = System.BitConverter.ToUInt16(message.messageData, idx); idx += 2;
            var proposal = message.messageData[idx++] != 0;

            // Both the claimed owner and the connection it arrived from are handed on; whether to
            // accept the change is decided in ApplyOwnerMessage.
            PooleeSyncable.ApplyOwnerMessage(spawnId, owner, sender, fighting, seq, proposal);
        }
    }

    public class NpcOwnerMessageData : NetworkMessageData
    {
        public ushort spawnId;
        public long owner;
        public bool fighting;
        public ushort seq;
        public bool proposal;
    }

    [Net.SkipHandleOnLoading]
    public class NpcHealthMessageHandler : NetworkMessageHandler<NpcHealthMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.NpcHealth;

        // [spawnId:2][value:4]
        public override NetworkMessage CreateMessage(NpcHealthMessageData data)
        {
            // Six bytes: the spawn id, then the float value read back at offset 2.
            var m = new NetworkMessage { messageData = new byte[2 + 4] };
            var i = 0;
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.spawnId), ref i);
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.value), ref i);
            return m;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < 6)
                return;

            var spawnId = System.BitConverter.ToUInt16(message.messageData, 0);
            var value = System.BitConverter.ToSingle(message.messageData, 2);
            // Hold the value for a pending NPC; otherwise act on it.
            if (!NpcPending.HoldHealth(spawnId, value) &&
                PooleeSyncable._PooleeLookup.TryGetValue(spawnId, out var syncable) && ObjectSync.Live(syncable))
                syncable.ApplyHealth(value);

            // Relayed whether the value was held, applied or matched no live NPC.
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class NpcHealthMessageData : NetworkMessageData
    {
        public ushort spawnId;
        public float value;
    }

    // One registered blow on an NPC. The host applies and relays it.
    [Net.SkipHandleOnLoading]
    public class NpcHitMessageHandler : NetworkMessageHandler<NpcHitMessageData>
    {
        /// <summary>
        /// 54 bytes: 2 + 8 + 1 + 2 + 4 + 1 for the scalars plus 12 for each of the three vectors.
        /// </summary>
        private const int Size = 2 + 8 + 1 + 2 + 4 + 1 + 12 + 12 + 12;

        public override byte? MessageIndex => BuiltInMessageType.NpcHit;

        // [spawnId:2][attacker:8][kind:1][muscle:2][damage:4][attackType:1][origin:12][normal:12][force:12]
        public override NetworkMessage CreateMessage(NpcHitMessageData data)
        {
            var m = new NetworkMessage { messageData = new byte[Size] };
            var i = 0;
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.spawnId), ref i);
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.attacker), ref i);
            m.messageData[i++] = (byte)data.kind;
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.muscle), ref i);
            m.messageData = m.messageData.AddBytes(System.BitConverter.GetBytes(data.damage), ref i);
            m.messageData[i++] = data.attackType;
            i = Put(m.messageData, i, data.origin);
            i = Put(m.messageData, i, data.normal);
            // Its returned index is not needed after the last vector, which ends at byte 54.
            Put(m.messageData, i, data.force);
            return m;
        }

        /// <summary>
        /// Writes x, y, z as three four-byte floats starting at index and returns the index after
        /// them, so origin's 18 becomes 30.
        /// </summary>
        private static int Put(byte[] bytes, int index, UnityEngine.Vector3 v)
        {
            bytes = bytes.AddBytes(System.BitConverter.GetBytes(v.x), ref index);
            bytes = bytes.AddBytes(System.BitConverter.GetBytes(v.y), ref index);
            bytes = bytes.AddBytes(System.BitConverter.GetBytes(v.z), ref index);
            return index;
        }

        private static UnityEngine.Vector3 Get(byte[] bytes, ref int index)
        {
            var v = new UnityEngine.Vector3(
                System.BitConverter.ToSingle(bytes, index),
                System.BitConverter.ToSingle(bytes, index + 4),
                System.BitConverter.ToSingle(bytes, index + 8));
            // Advance past the 12 bytes read so the next vector is read from where this one ends.
            index = index + 12;
            return v;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < Size)
                return;

            var b = message.messageData;
            var i = 0;
            var m = new NpcHitMessageData();
            m.spawnId = System.BitConverter.ToUInt16(b, i); i += 2;
            m.attacker = System.BitConverter.ToInt64(b, i); i += 8;
            // kind and attackType travel as one byte each; muscle is a signed two-byte value.
            m.kind = (NpcHitKind)b[i++];
            m.muscle = System.BitConverter.ToInt16(b, i); i += 2;
            m.damage = System.BitConverter.ToSingle(b, i); i += 4;
            m.attackType = b[i++];
            m.origin = Get(b, ref i);
            m.normal = Get(b, ref i);
            m.force = Get(b, ref i);

            // A blow is reported by the client that landed it; never let one impersonate
            // another client's.
            if (Server.instance != null && m.attacker != sender) return;

            // Hits on an NPC that isn't found or isn't live are dropped here, though the server
            // still relays them.
            if (PooleeSyncable._PooleeLookup.TryGetValue(m.spawnId, out var syncable) && ObjectSync.Live(syncable))
                syncable.ApplyHit(m);

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class NpcHitMessageData : NetworkMessageData
    {
        public ushort spawnId;
        public long attacker;
        public NpcHitKind kind;
        public short muscle;
        public float damage;
        public byte attackType;
        public UnityEngine.Vector3 origin;
        public UnityEngine.Vector3 normal;
        public UnityEngine.Vector3 force;
    }
}
