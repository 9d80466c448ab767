// Stand-in for the Steam client library (Steamworks.NET): the frames exchanged with the loopback backend.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    /// <summary>
    /// Frame types. A frame is a 4-byte little-endian length, then the type byte, then BinaryWriter fields.
    /// </summary>
    internal enum Msg : byte
    {
        // Process -> backend.
        Hello = 1,
        CreateLobby,
        JoinLobby,
        LeaveLobby,
        SetLobbyData,
        SetLobbyJoinable,
        SetLobbyType,
        SetLobbyMemberLimit,
        RequestLobbyList,
        SendP2P,

        // Backend -> process.
        HelloAck = 64,
        UserOnline,
        UserOffline,
        LobbyState,
        LobbyGone,
        LeftAck,
        MutationAck,
        LobbyCreated,
        LobbyEnter,
        LobbyChatUpdate,
        LobbyDataUpdate,
        LobbyMatchList,
        P2PData,
    }

    internal static class Wire
    {
        private const int MaxFrame = 16 * 1024 * 1024;

        public static byte[] Frame(Msg type, Action<BinaryWriter> body = null)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(0);
                w.Write((byte)type);
                body?.Invoke(w);
            }
            byte[] bytes = ms.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
            return bytes;
        }

        /// <summary>
        /// Blocks for the next frame; null when the other side closed the connection.
        /// </summary>
        public static BinaryReader ReadFrame(Stream stream)
        {
            byte[] head = new byte[4];
            if (stream.ReadAtLeast(head, 4, false) < 4)
            {
                return null;
            }
            int length = BinaryPrimitives.ReadInt32LittleEndian(head);
            if (length < 1 || length > MaxFrame)
            {
                throw new InvalidDataException("Bad frame length " + length);
            }
            byte[] body = new byte[length];
            if (stream.ReadAtLeast(body, length, false) < length)
            {
                return null;
            }
            return new BinaryReader(new MemoryStream(body));
        }
    }

    /// <summary>
    /// Everything known about a lobby; the backend's record and the processes' cached copy.
    /// </summary>
    internal sealed class LobbyInfo
    {
        public ulong Id;
        public ulong Owner;
        public ELobbyType Type;
        public bool Joinable;
        public int MemberLimit;
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<ulong> Members = new List<ulong>();

        // Filled by the backend when sending, so members' names reach GetFriendPersonaName.
        public readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        public void Write(BinaryWriter w)
        {
            w.Write(Id);
            w.Write(Owner);
            w.Write((int)Type);
            w.Write(Joinable);
            w.Write(MemberLimit);
            w.Write(Data.Count);
            foreach (KeyValuePair<string, string> pair in Data)
            {
                w.Write(pair.Key);
                w.Write(pair.Value);
            }
            w.Write(Members.Count);
            foreach (ulong member in Members)
            {
                w.Write(member);
                w.Write(Names.TryGetValue(member, out string name) ? name : "");
            }
        }

        public static LobbyInfo Read(BinaryReader r)
        {
            var info = new LobbyInfo
            {
                Id = r.ReadUInt64(),
                Owner = r.ReadUInt64(),
                Type = (ELobbyType)r.ReadInt32(),
                Joinable = r.ReadBoolean(),
                MemberLimit = r.ReadInt32(),
            };
            int dataCount = r.ReadInt32();
            for (int i = 0; i < dataCount; i++)
            {
                string key = r.ReadString();
                info.Data[key] = r.ReadString();
            }
            int memberCount = r.ReadInt32();
            for (int i = 0; i < memberCount; i++)
            {
                ulong member = r.ReadUInt64();
                info.Members.Add(member);
                info.Names[member] = r.ReadString();
            }
            return info;
        }
    }
}
