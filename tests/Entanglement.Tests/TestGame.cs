using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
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
        public static readonly GameHost Host;

        static TestGame()
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_PORT", Port);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "1001");
            Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", "Alice");
            Host = new GameHost();
            Host.Start(NewDir());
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
            if (Array.IndexOf(extra, "--dir") < 0)
            {
                info.ArgumentList.Add("--dir");
                info.ArgumentList.Add(NewDir());
            }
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
