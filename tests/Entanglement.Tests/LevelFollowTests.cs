/*
 * Tests that a joining player follows the host's level. Bob's process joins Alice's lobby and must
 * report ready there, then follow her to level 2 and back to level 0, reporting ready after each
 * load.
 */
using Entanglement.Network;
using Entanglement.Sync;
using Steamworks;
using StressLevelZero.Utilities;
using Xunit;

namespace Entanglement.Tests
{
    public class LevelFollowTests
    {
        [Fact]
        public void BobFollowsTheLevelAliceLoadsAndReportsReady()
        {
            TestGame.Hosting();
            // Nothing to download first: this is about the level.
            SteamMatchmaking.SetLobbyData(SteamIntegration.lobby, ModDependency.LobbyKey, "");
            using (var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString()))
            {
                // On the same level already, Bob is ready as he joins.
                Assert.True(TestGame.RunUntil(() => Server.instance.replayedUsers.Contains(1002)));
                // The mark is cleared so the next wait shows a new ready report after the load,
                // not the one from joining.
                Server.instance.replayedUsers.Remove(1002);
                BoneworksSceneManager.LoadScene(2);
                // Bob must both load level 2 and report ready again.
                Assert.True(TestGame.RunUntil(() => bob.Printed("[Game] Loading level 2") && Server.instance.replayedUsers.Contains(1002)));
                BoneworksSceneManager.LoadScene(0);
                // Back on level 0, Bob prints the scene name and this side's client records scene
                // 0.
                Assert.True(TestGame.RunUntil(() => bob.Printed("[Game] Loading level 0: scene_introStart") && Client.instance.currentScene == 0));
            }
        }
    }
}
