using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Host;

namespace Entanglement.Tests
{
    /// <summary>
    /// The mod started once per test run through the host example's own path, as Alice (1001), with
    /// its own Steam stand-in port; and copies of the host example started as other players.
    /// </summary>
    public static class TestGame
    {
        public static readonly string Port = new Random().Next(30000, 40000).ToString();
        /// <summary>
        /// The Thunderstore stand-in every player is pointed at: it serves a custom map's package and
        /// a newer version of the mod.
        /// </summary>
        public static readonly string Store = "http://127.0.0.1:" + new Random().Next(40000, 50000);
        public static readonly GameHost Host;
        private static readonly Process store;

        /// <summary>
        /// What Alice sends, and to whom.
        /// </summary>
        public static readonly List<(long to, byte[] data)> sent = new List<(long, byte[])>();

        private static void Sent(long userId, byte[] data) { sent.Add((userId, data)); }

        static TestGame()
        {
            new HarmonyLib.Harmony("tests-sent").Patch(typeof(Entanglement.Network.Node).GetMethod(nameof(Entanglement.Network.Node.SendMessage)),
                new HarmonyLib.HarmonyMethod(typeof(TestGame).GetMethod(nameof(Sent), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
            string dir = NewDir();
            Directory.CreateDirectory(dir);
            Package(dir, "MapAuthor", "Test_Map", "1.0.0", "Test_Map.bcm");
            Package(dir, "talrolix", "Entanglement_Redux", "9.0.0", "Entanglement.dll");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "ThunderstoreServer.dll"), "--port", Store.Substring(17), "--dir", dir })
                info.ArgumentList.Add(arg);
            store = Process.Start(info);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => store.Kill();
            Environment.SetEnvironmentVariable("STEAM_STANDIN_PORT", Port);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "1001");
            Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", "Alice");
            // Alice's mod manager installed the map's package, which her lobby then lists.
            string alice = PointAtStore(NewDir());
            Directory.CreateDirectory(Path.Combine(alice, "Mods", "MapAuthor-Test_Map"));
            File.WriteAllText(Path.Combine(alice, "Mods", "MapAuthor-Test_Map", "manifest.json"), "{\"name\":\"Test_Map\",\"version_number\":\"1.0.0\"}");
            Host = new GameHost();
            Host.Start(alice);
        }

        private static void Package(string dir, string author, string name, string version, string file)
        {
            using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(dir, author + "-" + name + "-" + version + ".zip"), System.IO.Compression.ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                    writer.Write("{\"name\":\"" + name + "\",\"version_number\":\"" + version + "\"}");
                using (var writer = new StreamWriter(zip.CreateEntry(file).Open()))
                    writer.Write(name);
            }
        }

        /// <summary>
        /// Points the game folder's Thunderstore address at the stand-in.
        /// </summary>
        public static string PointAtStore(string dir)
        {
            string cfg = Path.Combine(dir, "UserData", "MelonPreferences.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            string text = File.Exists(cfg) ? File.ReadAllText(cfg) : "";
            if (!text.Contains("[EntanglementSync]\n")) text += "[EntanglementSync]\n";
            File.WriteAllText(cfg, text.Replace("[EntanglementSync]\n", "[EntanglementSync]\nthunderstoreUrl = \"" + Store + "\"\n"));
            return dir;
        }

        /// <summary>
        /// Alice hosting a lobby, started if she isn't.
        /// </summary>
        public static void Hosting()
        {
            _ = Host;
            if (Entanglement.Network.Server.instance == null) Entanglement.Network.Server.StartServer();
            Xunit.Assert.True(RunUntil(() => Entanglement.Network.SteamIntegration.hasLobby && Entanglement.Network.SteamIntegration.isHost && !Entanglement.Objects.SceneEventSync.Settling));
        }

        /// <summary>
        /// What Alice sent that player of that message type.
        /// </summary>
        public static List<byte[]> To(long user, byte type)
        {
            return sent.Where(m => m.to == user && m.data[0] == type).Select(m => m.data).ToList();
        }

        /// <summary>
        /// A message from that player, handled as it arrives.
        /// </summary>
        public static void From(long user, byte type, Entanglement.Network.NetworkMessageData data)
        {
            Entanglement.Network.NetworkMessageRegistry.Dispatch(Entanglement.Network.NetworkMessage.CreateMessage(type, data).GetBytes(), user);
        }

        /// <summary>
        /// A player of our version admitted to Alice's lobby with no process behind it.
        /// </summary>
        public static void AdmitStandIn(long userId)
        {
            Entanglement.Network.Server.instance.OnConnectionRequest(userId, new Entanglement.Network.ConnectionMessageData
            {
                packedVersion = (ushort)(EntanglementVersion.versionMajor << 8 | EntanglementVersion.versionMinor),
                revision = EntanglementVersion.protocolRevision
            });
        }

        public static string NewDir()
        {
            return Path.Combine(Path.GetTempPath(), "entanglement-test-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Runs frames at the host example's pace until the condition holds; false on time-out.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Host.Frame();
                if (condition()) return true;
                Thread.Sleep(15);
            }
            return false;
        }

        public static Player StartPlayer(string user, string name, params string[] extra)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string arg in new[] { "--user", user, "--name", name })
                info.ArgumentList.Add(arg);
            // A game folder of its own unless the test names one.
            int dir = Array.IndexOf(extra, "--dir");
            if (dir < 0)
            {
                info.ArgumentList.Add("--dir");
                info.ArgumentList.Add(PointAtStore(NewDir()));
            }
            else
                PointAtStore(extra[dir + 1]);
            foreach (string arg in extra)
                info.ArgumentList.Add(arg);
            info.Environment["STEAM_STANDIN_PORT"] = Port;
            return new Player(Process.Start(info));
        }
    }

    /// <summary>
    /// Another player's copy of the host example, and what it has printed.
    /// </summary>
    public sealed class Player : IDisposable
    {
        private readonly Process process;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public Player(Process process)
        {
            this.process = process;
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            process.BeginOutputReadLine();
        }

        public bool Printed(string text)
        {
            foreach (string line in lines)
                if (line.Contains(text)) return true;
            return false;
        }

        public bool HasExited => process.HasExited;

        public override string ToString() { return string.Join("\n", lines); }

        /// <summary>
        /// A line typed on the player's standard input: a press on the menu.
        /// </summary>
        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(10000)) process.Kill();
            }
            process.Dispose();
        }
    }
}
