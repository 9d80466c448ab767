// Stand-in for the Steam client library (Steamworks.NET): this process's link to the loopback backend and its local caches.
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
    /// Connection, identity, lobby cache, event queue and P2P queues of this process.
    /// </summary>
    internal static class SteamClient
    {
        private const int DefaultPort = 27100;
        private const int HelloTimeoutMs = 5000;
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);

        internal struct Packet
        {
            public ulong From;
            public byte[] Data;
        }

        // Serialises Init, Shutdown and reconnects.
        private static readonly object lifecycle = new object();

        // Guards the link and every cache below; the reader thread updates them under it.
        private static readonly object gate = new object();
        private static readonly object sendLock = new object();

        private static bool initialized;
        private static volatile bool connected;
        private static int generation;
        private static TcpClient tcp;
        private static Thread reader;
        private static NetworkStream stream;
        private static DateTime nextReconnect;
        private static readonly ManualResetEventSlim helloAck = new ManualResetEventSlim();
        private static bool identityResolved;
        private static bool joinRequestRaised;
        private static ulong connectLobbyOwner;
        private static long lastCall;

        private static readonly Dictionary<ulong, LobbyInfo> lobbies = new Dictionary<ulong, LobbyInfo>();
        private static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
        private static readonly HashSet<ulong> online = new HashSet<ulong>();
        private static readonly HashSet<ulong> pendingLeave = new HashSet<ulong>();
        private static readonly Dictionary<ulong, List<Action<LobbyInfo>>> pendingOps = new Dictionary<ulong, List<Action<LobbyInfo>>>();
        private static readonly Dictionary<ulong, Type> pendingCalls = new Dictionary<ulong, Type>();
        private static List<ulong> lastList = new List<ulong>();

        private static readonly ConcurrentQueue<PendingEvent> events = new ConcurrentQueue<PendingEvent>();
        private static readonly ConcurrentDictionary<int, ConcurrentQueue<Packet>> channels = new ConcurrentDictionary<int, ConcurrentQueue<Packet>>();

        internal static ulong UserId { get; private set; }
        internal static string Name { get; private set; }
        internal static ulong ConnectLobby { get; private set; }
        internal static int Port { get; private set; }
        internal static bool Connected => connected;

        internal static void ResolveIdentity()
        {
            string[] args = Environment.GetCommandLineArgs();
            string user = ArgAfter(args, "--user") ?? Environment.GetEnvironmentVariable("STEAM_STANDIN_USER");
            string name = ArgAfter(args, "--name") ?? Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");
            // The user ID comes from --user or STEAM_STANDIN_USER and falls back to 1 when it is
            // absent, unparsable or zero. The name comes from --name or STEAM_STANDIN_NAME and
            // falls back to "Player" plus the ID. With Steamworks.NET, both come from the
            // signed-in Steam account.
            UserId = ulong.TryParse(user, out ulong id) && id != 0 ? id : 1;
            Name = string.IsNullOrEmpty(name) ? "Player" + UserId : name;
            ConnectLobby = ulong.TryParse(ArgAfter(args, "+connect_lobby"), out ulong lobby) ? lobby : 0;
            string port = Environment.GetEnvironmentVariable("STEAM_STANDIN_PORT");
            Port = int.TryParse(port, out int p) && p > 0 && p < 65536 ? p : DefaultPort;
            identityResolved = true;
        }

        internal static void EnsureIdentity()
        {
            if (!identityResolved)
            {
                ResolveIdentity();
            }
        }

        internal static string ArgAfter(string[] args, string flag)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        internal static bool Init()
        {
            lock (lifecycle)
            {
                if (initialized && connected)
                {
                    return true;
                }
                if (!initialized)
                {
                    ResolveIdentity();
                }
                if (!Connect())
                {
                    return false;
                }
                if (!initialized && ConnectLobby != 0 && !joinRequestRaised)
                {
                    joinRequestRaised = true;
                    // Steam starts a game with +connect_lobby on its command line instead of
                    // raising GameLobbyJoinRequested_t. This stub raises that callback as well, at
                    // most once per process, and names the lobby owner sent in HelloAck as the
                    // friend.
                    Enqueue(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(ConnectLobby), m_steamIDFriend = new CSteamID(connectLobbyOwner) }, 0);
                }
                initialized = true;
                return true;
            }
        }

        internal static void Shutdown()
        {
            lock (lifecycle)
            {
                TcpClient closing;
                Thread closingReader;
                lock (gate)
                {
                    initialized = false;
                    closing = DetachLink();
                    closingReader = reader;
                    ClearCaches();
                    pendingCalls.Clear();
                    events.Clear();
                    channels.Clear();
                }
                if (closing != null)
                {
                    // Half-close and wait for the backend to close its side: then the user has left every lobby when Shutdown returns.
                    try
                    {
                        closing.Client.Shutdown(SocketShutdown.Send);
                    }
                    catch (Exception)
                    {
                        // Already broken.
                    }
                    closingReader?.Join(2000);
                    closing.Close();
                }
            }
        }

        internal static void RunCallbacks()
        {
            if (!initialized)
            {
                return;
            }
            if (!connected && DateTime.UtcNow >= nextReconnect)
            {
                // The backend's process ended: start or find a new backend. Lobbies did not survive it.
                lock (lifecycle)
                {
                    if (initialized && !connected && !Connect())
                    {
                        nextReconnect = DateTime.UtcNow + ReconnectDelay;
                    }
                }
            }
            // Only what is queued now, so a flood of events cannot keep the caller here forever.
            int count = events.Count;
            while (count-- > 0 && events.TryDequeue(out PendingEvent e))
            {
                CallbackDispatcher.Deliver(e);
            }
        }

        private static bool Connect()
        {
            TcpClient client = TryConnect();
            if (client == null)
            {
                // Nobody serves the port: serve it here. If another process won the race to bind, connect to it instead.
                Backend.TryStart(Port);
                for (int attempt = 0; attempt < 40 && client == null; attempt++)
                {
                    client = TryConnect();
                    if (client == null)
                    {
                        Thread.Sleep(50);
                    }
                }
                if (client == null)
                {
                    return false;
                }
            }
            int gen;
            Thread thread;
            lock (gate)
            {
                CloseLink();
                gen = generation;
                tcp = client;
                stream = client.GetStream();
                helloAck.Reset();
                thread = new Thread(() => ReadLoop(client.GetStream(), gen)) { IsBackground = true, Name = "Steam stand-in reader" };
                reader = thread;
            }
            thread.Start();
            Send(Wire.Frame(Msg.Hello, w =>
            {
                w.Write(UserId);
                w.Write(Name);
                w.Write(ConnectLobby);
            }));
            if (!helloAck.Wait(HelloTimeoutMs) || !connected)
            {
                lock (gate)
                {
                    if (gen == generation)
                    {
                        CloseLink();
                    }
                }
                return false;
            }
            return true;
        }

        private static TcpClient TryConnect()
        {
            var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            try
            {
                client.Connect(IPAddress.Loopback, Port);
                return client;
            }
            catch (SocketException)
            {
                client.Dispose();
                return null;
            }
        }

        // Called under gate. Bumping the generation makes the old reader ignore what still arrives, and its exit a no-op.
        private static TcpClient DetachLink()
        {
            generation++;
            connected = false;
            TcpClient old = tcp;
            tcp = null;
            stream = null;
            return old;
        }

        private static void CloseLink()
        {
            DetachLink()?.Close();
        }

        private static void ClearCaches()
        {
            lobbies.Clear();
            online.Clear();
            pendingLeave.Clear();
            pendingOps.Clear();
            lastList = new List<ulong>();
        }

        internal static bool Send(byte[] frame)
        {
            lock (sendLock)
            {
                NetworkStream s = stream;
                if (s == null)
                {
                    return false;
                }
                try
                {
                    s.Write(frame, 0, frame.Length);
                    return true;
                }
                catch (Exception)
                {
                    // The reader sees the broken socket and reports the loss.
                    return false;
                }
            }
        }

        private static void ReadLoop(NetworkStream s, int gen)
        {
            try
            {
                BinaryReader r;
                while ((r = Wire.ReadFrame(s)) != null)
                {
                    lock (gate)
                    {
                        if (gen == generation)
                        {
                            Handle((Msg)r.ReadByte(), r);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Closed by us, or the backend went away.
            }
            OnLost(gen);
        }

        private static void Handle(Msg type, BinaryReader r)
        {
            switch (type)
            {
                case Msg.HelloAck:
                    connectLobbyOwner = r.ReadUInt64();
                    connected = true;
                    helloAck.Set();
                    break;
                case Msg.UserOnline:
                {
                    ulong id = r.ReadUInt64();
                    online.Add(id);
                    names[id] = r.ReadString();
                    break;
                }
                case Msg.UserOffline:
                    online.Remove(r.ReadUInt64());
                    break;
                case Msg.LobbyState:
                {
                    LobbyInfo info = LobbyInfo.Read(r);
                    if (pendingLeave.Contains(info.Id))
                    {
                        break;
                    }
                    // Our own changes the backend has not confirmed yet stay visible on top of its state.
                    if (pendingOps.TryGetValue(info.Id, out List<Action<LobbyInfo>> ops))
                    {
                        foreach (Action<LobbyInfo> op in ops)
                        {
                            op(info);
                        }
                    }
                    lobbies[info.Id] = info;
                    foreach (KeyValuePair<ulong, string> pair in info.Names)
                    {
                        names[pair.Key] = pair.Value;
                    }
                    break;
                }
                case Msg.LobbyGone:
                    lobbies.Remove(r.ReadUInt64());
                    break;
                case Msg.LeftAck:
                    pendingLeave.Remove(r.ReadUInt64());
                    break;
                case Msg.MutationAck:
                {
                    if (pendingOps.TryGetValue(r.ReadUInt64(), out List<Action<LobbyInfo>> ops) && ops.Count > 0)
                    {
                        ops.RemoveAt(0);
                    }
                    break;
                }
                case Msg.LobbyCreated:
                {
                    ulong call = r.ReadUInt64();
                    Enqueue(new LobbyCreated_t { m_eResult = (EResult)r.ReadInt32(), m_ulSteamIDLobby = r.ReadUInt64() }, call);
                    break;
                }
                case Msg.LobbyEnter:
                {
                    ulong call = r.ReadUInt64();
                    Enqueue(new LobbyEnter_t { m_ulSteamIDLobby = r.ReadUInt64(), m_EChatRoomEnterResponse = r.ReadUInt32() }, call);
                    break;
                }
                case Msg.LobbyChatUpdate:
                    Enqueue(new LobbyChatUpdate_t
                    {
                        m_ulSteamIDLobby = r.ReadUInt64(),
                        m_ulSteamIDUserChanged = r.ReadUInt64(),
                        m_ulSteamIDMakingChange = r.ReadUInt64(),
                        m_rgfChatMemberStateChange = r.ReadUInt32(),
                    }, 0);
                    break;
                case Msg.LobbyDataUpdate:
                    Enqueue(new LobbyDataUpdate_t { m_ulSteamIDLobby = r.ReadUInt64(), m_ulSteamIDMember = r.ReadUInt64(), m_bSuccess = r.ReadByte() }, 0);
                    break;
                case Msg.LobbyMatchList:
                {
                    ulong call = r.ReadUInt64();
                    int count = r.ReadInt32();
                    var list = new List<ulong>(count);
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(r.ReadUInt64());
                    }
                    lastList = list;
                    Enqueue(new LobbyMatchList_t { m_nLobbiesMatching = (uint)count }, call);
                    break;
                }
                case Msg.P2PData:
                {
                    var packet = new Packet { From = r.ReadUInt64() };
                    int channel = r.ReadInt32();
                    packet.Data = r.ReadBytes(r.ReadInt32());
                    Channel(channel).Enqueue(packet);
                    break;
                }
            }
        }

        private static void OnLost(int gen)
        {
            lock (gate)
            {
                if (gen != generation)
                {
                    return;
                }
                CloseLink();
                helloAck.Set();
                foreach (KeyValuePair<ulong, Type> call in pendingCalls.ToList())
                {
                    events.Enqueue(new PendingEvent { Payload = Activator.CreateInstance(call.Value), Call = call.Key, IOFailure = true });
                }
                pendingCalls.Clear();
                // Everyone else in our lobbies is now out of reach, and the lobbies died with the backend.
                foreach (LobbyInfo l in lobbies.Values.Where(l => l.Members.Contains(UserId)))
                {
                    foreach (ulong member in l.Members.Where(m => m != UserId))
                    {
                        Enqueue(new LobbyChatUpdate_t
                        {
                            m_ulSteamIDLobby = l.Id,
                            m_ulSteamIDUserChanged = member,
                            m_ulSteamIDMakingChange = member,
                            m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeDisconnected,
                        }, 0);
                    }
                }
                ClearCaches();
                nextReconnect = DateTime.UtcNow + ReconnectDelay;
            }
        }

        // Events raised as callbacks; those answering a call also go to its CallResult.
        private static void Enqueue(object payload, ulong call)
        {
            if (call != 0)
            {
                pendingCalls.Remove(call);
            }
            events.Enqueue(new PendingEvent { Payload = payload, Call = call, IsCallback = true });
        }

        internal static ConcurrentQueue<Packet> Channel(int channel)
        {
            return channels.GetOrAdd(channel, _ => new ConcurrentQueue<Packet>());
        }

        /// <summary>
        /// Starts an asynchronous call whose answer (of type resultType) comes back with the returned handle.
        /// </summary>
        internal static SteamAPICall_t Call(Type resultType, Msg type, Action<BinaryWriter> body)
        {
            ulong call = (ulong)Interlocked.Increment(ref lastCall);
            lock (gate)
            {
                if (!connected)
                {
                    return SteamAPICall_t.Invalid;
                }
                pendingCalls[call] = resultType;
                Send(Wire.Frame(type, w =>
                {
                    w.Write(call);
                    body(w);
                }));
            }
            return new SteamAPICall_t(call);
        }

        /// <summary>
        /// An owner-only lobby change: applied to the cache at once and sent to the backend.
        /// </summary>
        internal static bool MutateLobby(ulong lobbyId, Msg type, Action<BinaryWriter> body, Action<LobbyInfo> apply)
        {
            lock (gate)
            {
                if (!connected || !lobbies.TryGetValue(lobbyId, out LobbyInfo l) || l.Owner != UserId)
                {
                    return false;
                }
                apply(l);
                if (!pendingOps.TryGetValue(lobbyId, out List<Action<LobbyInfo>> ops))
                {
                    ops = new List<Action<LobbyInfo>>();
                    pendingOps[lobbyId] = ops;
                }
                ops.Add(apply);
                return Send(Wire.Frame(type, w =>
                {
                    w.Write(lobbyId);
                    body?.Invoke(w);
                }));
            }
        }

        internal static void LeaveLobby(ulong lobbyId)
        {
            lock (gate)
            {
                lobbies.Remove(lobbyId);
                if (connected)
                {
                    pendingLeave.Add(lobbyId);
                    Send(Wire.Frame(Msg.LeaveLobby, w => w.Write(lobbyId)));
                }
            }
        }

        internal static bool SendToBackend(byte[] frame)
        {
            lock (gate)
            {
                return connected && Send(frame);
            }
        }

        internal static T ReadLobby<T>(ulong lobbyId, Func<LobbyInfo, T> read, T fallback)
        {
            lock (gate)
            {
                return lobbies.TryGetValue(lobbyId, out LobbyInfo l) ? read(l) : fallback;
            }
        }

        internal static ulong LobbyByIndex(int index)
        {
            lock (gate)
            {
                return index >= 0 && index < lastList.Count ? lastList[index] : 0;
            }
        }

        internal static string PersonaName(ulong id)
        {
            if (id == UserId)
            {
                return Name;
            }
            lock (gate)
            {
                return names.TryGetValue(id, out string name) ? name : "[unknown]";
            }
        }

        internal static bool IsReachable(ulong id)
        {
            lock (gate)
            {
                return connected && (id == UserId || online.Contains(id));
            }
        }
    }
}
