// Stand-in for the Discord desktop client's local IPC: it listens on the first free pipe among
// discord-ipc-0..9 (on Linux .NET makes that a Unix socket, <temp dir>/CoreFxPipe_discord-ipc-N),
// serves one client at a time, answers the handshake with READY, pings with pongs and each command
// with its reply, prints each command it gets on one line, and sends join or ask-to-join events.
//
//   dotnet run --project stubs/DiscordClient -- [--join <lobbyId>] [--ask <name>] [--after <seconds>]
//
// --join / --ask send ACTIVITY_JOIN (secret "L<lobbyId>") / ACTIVITY_JOIN_REQUEST (from user <name>)
// --after seconds (default 2) after each handshake. Lines on standard input send them at once:
// "join <lobbyId>", "ask <name>", "ping".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DiscordClient
{
    public static class Program
    {
        /// <summary>Frame opcodes: { int32 opcode, int32 length, UTF-8 json }, little endian.</summary>
        const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

        static readonly object writeLock = new object();
        static readonly HashSet<string> subscribed = new HashSet<string>();
        static NamedPipeServerStream client;
        static int asks, pings;

        public static void Main(string[] args)
        {
            string join = null, ask = null;
            double after = 2;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--join") join = args[++i];
                else if (args[i] == "--ask") ask = args[++i];
                else if (args[i] == "--after") after = double.Parse(args[++i]);
            }
            NamedPipeServerStream server = null;
            for (int n = 0; n < 10 && server == null; n++)
            {
                try
                {
                    // A new server takes over a name that is live (on Linux it replaces the socket),
                    // so a name is free only if nothing answers on it.
                    using (var probe = new NamedPipeClientStream(".", "discord-ipc-" + n))
                    {
                        try { probe.Connect(100); continue; } catch (TimeoutException) { }
                    }
                    server = new NamedPipeServerStream("discord-ipc-" + n, PipeDirection.InOut, 1);
                    Console.WriteLine("listening on discord-ipc-" + n);
                }
                catch (IOException) { }
            }
            if (server == null)
            {
                Console.WriteLine("no free pipe among discord-ipc-0..9");
                return;
            }
            new Thread(ReadConsole) { IsBackground = true }.Start();
            while (true)
            {
                server.WaitForConnection();
                Console.WriteLine("client connected");
                try
                {
                    Serve(server, join, ask, after);
                }
                catch (IOException) { }
                lock (writeLock)
                {
                    client = null;
                    subscribed.Clear();
                }
                Console.WriteLine("client disconnected");
                try { server.Disconnect(); } catch (IOException) { }
            }
        }

        static void Serve(NamedPipeServerStream pipe, string join, string ask, double after)
        {
            if (!Read(pipe, out int op, out string body) || op != Handshake) return;
            var hello = JsonNode.Parse(body);
            string id = (string)hello["client_id"] ?? "";
            Console.WriteLine("HANDSHAKE v=" + hello["v"] + " client_id=" + id);
            // Discord refuses an application id that is not a number, closing with 4000.
            if (id.Length == 0 || !ulong.TryParse(id, out _))
            {
                Write(pipe, Close, "{\"code\":4000,\"message\":\"Invalid Client ID\"}");
                return;
            }
            Write(pipe, Frame, "{\"cmd\":\"DISPATCH\",\"data\":{\"v\":1,\"user\":{\"id\":\"1\",\"username\":\"standin\"}},\"evt\":\"READY\",\"nonce\":null}");
            lock (writeLock) client = pipe;
            if (join != null || ask != null)
            {
                Task.Delay(TimeSpan.FromSeconds(after)).ContinueWith(_ =>
                {
                    if (join != null) SendJoin(join);
                    if (ask != null) SendAsk(ask);
                });
            }
            while (Read(pipe, out op, out body))
            {
                if (op == Ping) Write(pipe, Pong, body);
                else if (op == Pong) Console.WriteLine("PONG " + body);
                else if (op == Close) return;
                else if (op == Frame) Answer(pipe, JsonNode.Parse(body).AsObject());
            }
        }

        /// <summary>
        /// Prints the command with its arguments and replies as Discord does: cmd and nonce echoed,
        /// evt null (ERROR for a command it does not know), and the command's data.
        /// </summary>
        static void Answer(NamedPipeServerStream pipe, JsonObject command)
        {
            string cmd = (string)command["cmd"];
            JsonNode args = command["args"];
            JsonNode data = null;
            string evt = null;
            if (cmd == "SUBSCRIBE")
            {
                string name = (string)command["evt"];
                lock (writeLock) subscribed.Add(name);
                Console.WriteLine(cmd + " " + name);
                data = new JsonObject { ["evt"] = name };
            }
            else
            {
                Console.WriteLine(cmd + " " + args?.ToJsonString());
                if (cmd == "SET_ACTIVITY") data = args?["activity"]?.DeepClone();
                else if (cmd != "SEND_ACTIVITY_JOIN_INVITE" && cmd != "CLOSE_ACTIVITY_JOIN_REQUEST" && cmd != "OPEN_INVITE_DIALOG")
                {
                    evt = "ERROR";
                    data = new JsonObject { ["code"] = 4000, ["message"] = "Unknown command: " + cmd };
                }
            }
            // evt goes before data so a reader that takes the first "evt" key sees the reply's own.
            var reply = new JsonObject { ["cmd"] = cmd, ["evt"] = evt, ["nonce"] = command["nonce"]?.DeepClone(), ["data"] = data };
            Write(pipe, Frame, reply.ToJsonString());
        }

        static void SendJoin(string lobbyId)
        {
            Dispatch("ACTIVITY_JOIN", new JsonObject { ["secret"] = "L" + lobbyId });
        }

        static void SendAsk(string name)
        {
            var user = new JsonObject { ["id"] = (Interlocked.Increment(ref asks) + 100).ToString(), ["username"] = name, ["discriminator"] = "0", ["avatar"] = null };
            Dispatch("ACTIVITY_JOIN_REQUEST", new JsonObject { ["user"] = user });
        }

        /// <summary>Sends an event to the connected client, if it subscribed to it.</summary>
        static void Dispatch(string evt, JsonObject data)
        {
            string json = new JsonObject { ["cmd"] = "DISPATCH", ["data"] = data, ["evt"] = evt, ["nonce"] = null }.ToJsonString();
            lock (writeLock)
            {
                if (client == null || !subscribed.Contains(evt))
                {
                    Console.WriteLine("not sent (no client subscribed to " + evt + "): " + json);
                    return;
                }
                try { Write(client, Frame, json); } catch (IOException) { return; }
            }
            Console.WriteLine("sent " + json);
        }

        static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 2);
                if (words[0] == "join" && words.Length == 2) SendJoin(words[1]);
                else if (words[0] == "ask" && words.Length == 2) SendAsk(words[1]);
                else if (words[0] == "ping")
                {
                    lock (writeLock)
                    {
                        try { if (client != null) Write(client, Ping, "{\"n\":" + Interlocked.Increment(ref pings) + "}"); } catch (IOException) { }
                    }
                }
                else Console.WriteLine("type: join <lobbyId> | ask <name> | ping");
            }
        }

        static bool Read(Stream pipe, out int opcode, out string body)
        {
            opcode = Close;
            body = null;
            var header = new byte[8];
            if (!Fill(pipe, header)) return false;
            opcode = BitConverter.ToInt32(header, 0);
            var data = new byte[BitConverter.ToInt32(header, 4)];
            if (!Fill(pipe, data)) return false;
            body = Encoding.UTF8.GetString(data);
            return true;
        }

        static bool Fill(Stream pipe, byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
            {
                if ((n = pipe.Read(buffer, got, buffer.Length - got)) <= 0) return false;
            }
            return true;
        }

        static void Write(Stream pipe, int opcode, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            lock (writeLock)
            {
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
            }
        }
    }
}
