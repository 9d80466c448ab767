/*
 * An end-to-end test of Discord rich presence. A separate Discord client process listens on a pipe
 * in a private temp folder, and Bob's process is started with the same TMPDIR so both find that
 * pipe. The test reads the client's output to check Bob's presence and joins, then checks the
 * disconnect after Bob's process ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using Entanglement.Network;
using Xunit;

namespace Entanglement.Tests
{
    public class DiscordTests
    {
        [Fact]
        public void BobsPresenceReachesTheDiscordClientAndItsJoinTakesHimIntoAlicesLobby()
        {
            TestGame.Hosting();

            // The pipe lives in the temp folder: Bob and the Discord client share a private one.
            string temp = TestGame.NewDir(), bobDir = TestGame.NewDir();
            Directory.CreateDirectory(temp);
            Directory.CreateDirectory(Path.Combine(bobDir, "UserData"));
            // Bob's preferences give him a Discord application id; the presence checks depend on
            // it.
            File.WriteAllText(Path.Combine(bobDir, "UserData", "MelonPreferences.cfg"), "[EntanglementDiscord]\napplicationId = \"123456789012345678\"\n");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "DiscordClient.dll"), "--join", SteamIntegration.lobby.m_SteamID.ToString(), "--after", "8" })
                info.ArgumentList.Add(arg);
            // Only the child's environment is changed here, so the Discord client makes its pipe
            // in the private folder.
            info.Environment["TMPDIR"] = temp;
            string oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
            var process = Process.Start(info);
            using (var discord = new Player(process))
            {
                // Bob is started only once the client is listening, so his first presence update
                // is not lost.
                Assert.True(TestGame.RunUntil(() => discord.Printed("listening on")));
                // Bob inherits this process's environment, so TMPDIR is set just while he starts
                // and then restored in finally.
                Environment.SetEnvironmentVariable("TMPDIR", temp);
                Player bob;
                try { bob = TestGame.StartPlayer("1002", "Bob", "--dir", bobDir); }
                finally { Environment.SetEnvironmentVariable("TMPDIR", oldTemp); }
                using (bob)
                {
                    // The details line names the current scene, scene_introStart at level 0.
                    Assert.True(TestGame.RunUntil(() => discord.Printed("\"details\":\"Playing Entanglement Redux - scene_introStart\"}")));
                    // Once Bob joins Alice's lobby through the client, the party state reads 2 of
                    // 8.
                    Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002) && discord.Printed("\"state\":\"2/8\"")));
                }
                // Disposing Bob ends his process, and the client then reports the pipe closed.
                Assert.True(TestGame.RunUntil(() => discord.Printed("client disconnected")));
                process.Kill();
            }
        }
    }
}
