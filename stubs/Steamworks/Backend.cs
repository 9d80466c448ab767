// Stand-in for the Steam client library (Steamworks.NET): the loopback "Steam servers" that keep users and lobbies and relay P2P packets.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    /// <summary>
    /// The backend shared by all processes using one port; it runs in whichever process started it first.
    /// </summary>
    internal sealed class Backend
    {
        /// <summary>
        /// Runs a loopback server in whichever process first binds the port. The server keeps the
        /// registered users and their lobbies, and relays P2P packets between them. Each accepted
        /// socket gets two threads. The reader decodes frames and handles them one at a time under
        /// gate. The writer drains the peer's Outbox, so handlers only queue frames and never write
        /// to a socket. A peer must send Hello before its other messages count. Lobby changes go
        /// out as full state frames to members and to peers whose latest list showed the lobby. A
        /// broken socket drops the user from every lobby.
        /// </summary>
        private const int MaxLobbyMembers = 250;
        private const int DefaultListCount = 50;

        private sealed class Peer
        {
            public TcpClient Tcp;
            public ulong UserId;
            public string Name;
            public bool Registered;
            public readonly HashSet<ulong> Listed = new HashSet<ulong>();

            // Written by a thread of its own, so a stalled process cannot block the backend.
            public readonly BlockingCollection<byte[]> Outbox = new BlockingCollection<byte[]>();

            public void Send(byte[] frame)
            {
                try
                {
                    Outbox.Add(frame);
                }
                catch (InvalidOperationException)
                {
                    // Already closed.
                }
            }
        }

        private readonly object gate = new object();
        private readonly Dictionary<ulong, Peer> users = new Dictionary<ulong, Peer>();
        private readonly SortedDictionary<ulong, LobbyInfo> lobbies = new SortedDictionary<ulong, LobbyInfo>();

        // Seeded from the clock so a backend started after another one died does not hand out its lobby ids again.
        private ulong nextLobby = 0x0186000000000000UL + ((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() << 8) + 1;

        /// <summary>
        /// Binds the port and serves it on background threads; false when another process bound it first.
        /// </summary>
        public static bool TryStart(int port)
        {
            // Bound to loopback only, so unlike Steam's servers it reaches only processes on this
            // machine.
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            var backend = new Backend();
            StartThread("Steam stand-in backend", () => backend.AcceptLoop(listener));
            return true;
        }

        private static void StartThread(string name, ThreadStart body)
        {
            new Thread(body) { IsBackground = true, Name = name }.Start();
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    continue;
                }
                tcp.NoDelay = true;
                var peer = new Peer { Tcp = tcp };
                StartThread("Steam stand-in backend writer", () => WriteLoop(peer));
                StartThread("Steam stand-in backend reader", () => ReadLoop(peer));
            }
        }

        private static void WriteLoop(Peer peer)
        {
            try
            {
                NetworkStream stream = peer.Tcp.GetStream();
                foreach (byte[] frame in peer.Outbox.GetConsumingEnumerable())
                {
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                // The reader notices the closed socket and drops the user.
            }
            peer.Tcp.Close();
        }

        private void ReadLoop(Peer peer)
        {
            try
            {
                NetworkStream stream = peer.Tcp.GetStream();
                BinaryReader r;
                while ((r = Wire.ReadFrame(stream)) != null)
                {
                    lock (gate)
                    {
                        Handle(peer, (Msg)r.ReadByte(), r);
                    }
                }
            }
            catch (Exception)
            {
                // A broken or garbled connection counts as a disconnect.
            }
            lock (gate)
            {
                Drop(peer);
            }
            peer.Outbox.CompleteAdding();
            peer.Tcp.Close();
        }

        private void Handle(Peer peer, Msg type, BinaryReader r)
        {
            if (type == Msg.Hello)
            {
                Register(peer, r.ReadUInt64(), r.ReadString(), r.ReadUInt64());
                return;
            }
            if (!peer.Registered)
            {
                return;
            }
            switch (type)
            {
                case Msg.CreateLobby:
                    CreateLobby(peer, r.ReadUInt64(), (ELobbyType)r.ReadInt32(), r.ReadInt32());
                    break;
                case Msg.JoinLobby:
                    JoinLobby(peer, r.ReadUInt64(), r.ReadUInt64());
                    break;
                case Msg.LeaveLobby:
                    LeaveLobby(peer, r.ReadUInt64());
                    break;
                case Msg.SetLobbyData:
                {
                    ulong id = r.ReadUInt64();
                    string key = r.ReadString();
                    string value = r.ReadString();
                    Mutate(peer, id, l =>
                    {
                        if (l.Data.TryGetValue(key, out string old) && old == value)
                        {
                            return false;
                        }
                        l.Data[key] = value;
                        return true;
                    });
                    break;
                }
                case Msg.SetLobbyJoinable:
                {
                    ulong id = r.ReadUInt64();
                    bool joinable = r.ReadBoolean();
                    Mutate(peer, id, l =>
                    {
                        bool changed = l.Joinable != joinable;
                        l.Joinable = joinable;
                        return changed;
                    });
                    break;
                }
                case Msg.SetLobbyType:
                {
                    ulong id = r.ReadUInt64();
                    var lobbyType = (ELobbyType)r.ReadInt32();
                    Mutate(peer, id, l =>
                    {
                        bool changed = l.Type != lobbyType;
                        l.Type = lobbyType;
                        return changed;
                    });
                    break;
                }
                case Msg.SetLobbyMemberLimit:
                {
                    ulong id = r.ReadUInt64();
                    int limit = r.ReadInt32();
                    Mutate(peer, id, l =>
                    {
                        if (limit < 1 || limit > MaxLobbyMembers || l.MemberLimit == limit)
                        {
                            return false;
                        }
                        l.MemberLimit = limit;
                        return true;
                    });
                    break;
                }
                case Msg.RequestLobbyList:
                    RequestLobbyList(peer, r);
                    break;
                case Msg.SendP2P:
                {
                    ulong target = r.ReadUInt64();
                    int channel = r.ReadInt32();
                    byte[] data = r.ReadBytes(r.ReadInt32());
                    // Offline targets just lose the packet, as with Steam.
                    if (users.TryGetValue(target, out Peer to))
                    {
                        to.Send(Wire.Frame(Msg.P2PData, w =>
                        {
                            w.Write(peer.UserId);
                            w.Write(channel);
                            w.Write(data.Length);
                            w.Write(data);
                        }));
                    }
                    break;
                }
            }
        }

        private void Register(Peer peer, ulong userId, string name, ulong connectLobby)
        {
            if (peer.Registered)
            {
                return;
            }
            if (users.TryGetValue(userId, out Peer old))
            {
                // The same id logging in again (e.g. Init after Shutdown before the old socket is seen closed): the newer one wins.
                Drop(old);
                old.Outbox.CompleteAdding();
            }
            peer.UserId = userId;
            peer.Name = name;
            peer.Registered = true;
            foreach (Peer other in users.Values)
            {
                peer.Send(UserOnline(other));
            }
            users[userId] = peer;
            byte[] online = UserOnline(peer);
            foreach (Peer other in users.Values)
            {
                other.Send(online);
            }
            ulong owner = connectLobby != 0 && lobbies.TryGetValue(connectLobby, out LobbyInfo l) ? l.Owner : 0;
            peer.Send(Wire.Frame(Msg.HelloAck, w => w.Write(owner)));
        }

        private void Drop(Peer peer)
        {
            if (!peer.Registered || !users.TryGetValue(peer.UserId, out Peer current) || current != peer)
            {
                return;
            }
            peer.Registered = false;
            users.Remove(peer.UserId);
            foreach (LobbyInfo l in lobbies.Values.Where(l => l.Members.Contains(peer.UserId)).ToList())
            {
                RemoveMember(l, peer.UserId, EChatMemberStateChange.k_EChatMemberStateChangeDisconnected);
            }
            byte[] offline = Wire.Frame(Msg.UserOffline, w => w.Write(peer.UserId));
            foreach (Peer other in users.Values)
            {
                other.Send(offline);
            }
        }

        private void CreateLobby(Peer peer, ulong call, ELobbyType type, int maxMembers)
        {
            if (maxMembers < 1 || maxMembers > MaxLobbyMembers || type < ELobbyType.k_ELobbyTypePrivate || type > ELobbyType.k_ELobbyTypeInvisible)
            {
                peer.Send(Created(call, EResult.k_EResultFail, 0));
                return;
            }
            var l = new LobbyInfo { Id = nextLobby++, Owner = peer.UserId, Type = type, Joinable = true, MemberLimit = maxMembers };
            l.Members.Add(peer.UserId);
            lobbies[l.Id] = l;
            PushState(l);
            peer.Send(Created(call, EResult.k_EResultOK, l.Id));
            peer.Send(Entered(0, l.Id, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess));
        }

        private void JoinLobby(Peer peer, ulong call, ulong id)
        {
            EChatRoomEnterResponse response;
            if (!lobbies.TryGetValue(id, out LobbyInfo l))
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            }
            else if (l.Members.Contains(peer.UserId))
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                peer.Send(State(l));
            }
            else if (!l.Joinable)
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
            }
            else if (l.Members.Count >= l.MemberLimit)
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            }
            else
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                l.Members.Add(peer.UserId);
                PushState(l);
                ToMembers(l, ChatUpdate(l.Id, peer.UserId, EChatMemberStateChange.k_EChatMemberStateChangeEntered), peer.UserId);
            }
            peer.Send(Entered(call, id, response));
        }

        private void LeaveLobby(Peer peer, ulong id)
        {
            // Acknowledged first: the process ignores state for this lobby until then, and state sent after it is current.
            peer.Send(Wire.Frame(Msg.LeftAck, w => w.Write(id)));
            if (lobbies.TryGetValue(id, out LobbyInfo l) && l.Members.Contains(peer.UserId))
            {
                RemoveMember(l, peer.UserId, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
            }
        }

        private void RemoveMember(LobbyInfo l, ulong user, EChatMemberStateChange change)
        {
            l.Members.Remove(user);
            if (l.Members.Count == 0)
            {
                lobbies.Remove(l.Id);
                byte[] gone = Wire.Frame(Msg.LobbyGone, w => w.Write(l.Id));
                foreach (Peer p in Interested(l))
                {
                    p.Send(gone);
                }
                return;
            }
            bool ownerChanged = l.Owner == user;
            if (ownerChanged)
            {
                l.Owner = l.Members[0];
            }
            PushState(l);
            ToMembers(l, ChatUpdate(l.Id, user, change));
            if (ownerChanged)
            {
                ToMembers(l, DataUpdate(l.Id, true));
            }
        }

        // Owner-only changes. The sender always gets the state it should now see, then an ack, so its optimistic copy settles.
        private void Mutate(Peer peer, ulong id, Func<LobbyInfo, bool> apply)
        {
            if (!lobbies.TryGetValue(id, out LobbyInfo l))
            {
                peer.Send(Wire.Frame(Msg.LobbyGone, w => w.Write(id)));
            }
            else if (l.Owner == peer.UserId && apply(l))
            {
                PushState(l);
                ToMembers(l, DataUpdate(l.Id, true));
            }
            else if (IsInterested(peer, l))
            {
                peer.Send(State(l));
            }
            peer.Send(Wire.Frame(Msg.MutationAck, w => w.Write(id)));
        }

        private void RequestLobbyList(Peer peer, BinaryReader r)
        {
            ulong call = r.ReadUInt64();
            int maxResults = r.ReadInt32();
            int filterCount = r.ReadInt32();
            var filters = new List<(string Key, string Value, ELobbyComparison Comparison)>();
            for (int i = 0; i < filterCount; i++)
            {
                filters.Add((r.ReadString(), r.ReadString(), (ELobbyComparison)r.ReadInt32()));
            }
            List<LobbyInfo> found = lobbies.Values
                .Where(l => l.Type == ELobbyType.k_ELobbyTypePublic && l.Joinable && filters.All(f => Matches(l, f.Key, f.Value, f.Comparison)))
                .Take(maxResults > 0 ? maxResults : DefaultListCount)
                .ToList();
            peer.Listed.Clear();
            foreach (LobbyInfo l in found)
            {
                peer.Listed.Add(l.Id);
                peer.Send(State(l));
            }
            peer.Send(Wire.Frame(Msg.LobbyMatchList, w =>
            {
                w.Write(call);
                w.Write(found.Count);
                foreach (LobbyInfo l in found)
                {
                    w.Write(l.Id);
                }
            }));
        }

        private static bool Matches(LobbyInfo l, string key, string wanted, ELobbyComparison comparison)
        {
            string actual = l.Data.TryGetValue(key, out string value) ? value : "";
            if (comparison == ELobbyComparison.k_ELobbyComparisonEqual)
            {
                return actual == wanted;
            }
            if (comparison == ELobbyComparison.k_ELobbyComparisonNotEqual)
            {
                return actual != wanted;
            }
            int order = long.TryParse(actual, out long a) && long.TryParse(wanted, out long b) ? a.CompareTo(b) : string.CompareOrdinal(actual, wanted);
            switch (comparison)
            {
                case ELobbyComparison.k_ELobbyComparisonLessThan:
                    return order < 0;
                case ELobbyComparison.k_ELobbyComparisonEqualToOrLessThan:
                    return order <= 0;
                case ELobbyComparison.k_ELobbyComparisonGreaterThan:
                    return order > 0;
                case ELobbyComparison.k_ELobbyComparisonEqualToOrGreaterThan:
                    return order >= 0;
                default:
                    return false;
            }
        }

        private static bool IsInterested(Peer p, LobbyInfo l)
        {
            return l.Members.Contains(p.UserId) || p.Listed.Contains(l.Id);
        }

        private IEnumerable<Peer> Interested(LobbyInfo l)
        {
            return users.Values.Where(p => IsInterested(p, l));
        }

        private void PushState(LobbyInfo l)
        {
            byte[] frame = State(l);
            foreach (Peer p in Interested(l))
            {
                p.Send(frame);
            }
        }

        private void ToMembers(LobbyInfo l, byte[] frame, ulong except = 0)
        {
            foreach (ulong member in l.Members)
            {
                if (member != except && users.TryGetValue(member, out Peer p))
                {
                    p.Send(frame);
                }
            }
        }

        private byte[] State(LobbyInfo l)
        {
            l.Names.Clear();
            foreach (ulong member in l.Members)
            {
                if (users.TryGetValue(member, out Peer p))
                {
                    l.Names[member] = p.Name;
                }
            }
            return Wire.Frame(Msg.LobbyState, l.Write);
        }

        private static byte[] UserOnline(Peer p)
        {
            return Wire.Frame(Msg.UserOnline, w =>
            {
                w.Write(p.UserId);
                w.Write(p.Name);
            });
        }

        private static byte[] Created(ulong call, EResult result, ulong id)
        {
            return Wire.Frame(Msg.LobbyCreated, w =>
            {
                w.Write(call);
                w.Write((int)result);
                w.Write(id);
            });
        }

        private static byte[] Entered(ulong call, ulong id, EChatRoomEnterResponse response)
        {
            return Wire.Frame(Msg.LobbyEnter, w =>
            {
                w.Write(call);
                w.Write(id);
                w.Write((uint)response);
            });
        }

        private static byte[] ChatUpdate(ulong id, ulong user, EChatMemberStateChange change)
        {
            return Wire.Frame(Msg.LobbyChatUpdate, w =>
            {
                w.Write(id);
                w.Write(user);
                w.Write(user);
                w.Write((uint)change);
            });
        }

        private static byte[] DataUpdate(ulong id, bool success)
        {
            return Wire.Frame(Msg.LobbyDataUpdate, w =>
            {
                w.Write(id);
                w.Write(id);
                w.Write((byte)(success ? 1 : 0));
            });
        }
    }
}
