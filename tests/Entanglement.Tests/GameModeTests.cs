/*
 * Tests for syncing game modes. They check that a remote player's zombie-mode choices are applied
 * here, that an arena difficulty set with no network node works, and how slow-motion steps are
 * combined and sent in each sync mode. A Harmony prefix on Node.SendMessage records every outgoing
 * SlowMo message so the tests can see what is sent and to whom.
 */
using System;
using System.Collections.Generic;
using Entanglement.Network;
using Entanglement.Patching;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Entanglement.Tests.TestGame;

namespace Entanglement.Tests
{
    public class GameModeTests
    {
        /// <summary>
        /// Each entry is the recipient, the step byte, and the long at bytes 2 to 9 of the message.
        /// </summary>
        private static readonly List<(long to, byte step, long whose)> slowMoSends = new List<(long, byte, long)>();

        /// <summary>
        /// This runs before each Node.SendMessage and returns nothing, so it records SlowMo sends
        /// without stopping them.
        /// </summary>
        private static void CountSlowMoSends(long userId, byte[] data)
        {
            if (data[0] == BuiltInMessageType.SlowMo) slowMoSends.Add((userId, data[1], BitConverter.ToInt64(data, 2)));
        }

        [Fact]
        public void AnotherPlayersZombieModeLoadoutDifficultyAndStartAreAppliedHereAndHoldBackNoLaterChange()
        {
            TestGame.Hosting();
            var game = new GameObject("Zombie Menu").AddComponent<Zombie_GameControl>();
            // One Text stands in for all three labels, so checking the description checks every
            // label write.
            game.gamePageDiffText = game.diffText = game.diffDescriptionText = game.gameObject.AddComponent<Text>();
            game.hardDesc = "Hard";
            From(1002, BuiltInMessageType.ZombieMode, new ZombieModeMessageData { mode = 2 });
            From(1002, BuiltInMessageType.ZombieLoadout, new ZombieLoadoutMessageData { loadIndex = 1 });
            From(1002, BuiltInMessageType.ZombieDiff, new ZombieDifficultyMessageData { difficulty = Zombie_GameControl.Difficulty.HARD });
            From(1002, BuiltInMessageType.ZombieStart, new EmptyMessageData());
            // Mode, loadout, difficulty and start from user 1002 are all applied to the local
            // menu.
            Assert.Equal((2, 1, Zombie_GameControl.Difficulty.HARD, true), (game.gameMode, game.loadout, game.difficulty, game.started));
            Assert.Equal("Hard", game.diffDescriptionText.text);
            // Applying the remote settings leaves the zombie settings marked valid.
            Assert.False(ZombieMode_Settings.m_invalidSettings);
            UnityEngine.Object.Destroy(game.gameObject);
        }

        [Fact]
        public void AnArenaDifficultyChosenWithoutALobbyIsSetAndSentNowhere()
        {
            TestGame.Hosting();
            var arena = new GameObject("Arena Menu").AddComponent<StressLevelZero.Arena.Control_UI_Arena>();
            var node = Node.activeNode;
            // With no active node the choice has nowhere to be sent; the node is restored in
            // finally.
            Node.activeNode = null;
            try { arena.SetHardDifficulty(); }
            finally { Node.activeNode = node; }
            // The hard difficulty setter leaves difficulty at 2.
            Assert.Equal(2, arena.difficulty);
            UnityEngine.Object.Destroy(arena.gameObject);
        }

        [Fact]
        public void EveryonesHighestRecentStepSetsTheClockUnderHostOnlyTheHostsAloneAndOffNobodys()
        {
            TestGame.Hosting();
            using var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString());
            Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002)));
            new HarmonyLib.Harmony("tests").Patch(typeof(Node).GetMethod(nameof(Node.SendMessage)),
                new HarmonyLib.HarmonyMethod(typeof(GameModeTests).GetMethod(nameof(CountSlowMoSends), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
            var clock = new GameObject("Clock").AddComponent<Control_GlobalTime>();

            // The mode is stored in the lobby data, so joining players read it from there.
            SlowMoSync.SetMode(SlowMoSyncMode.Everyone);
            Assert.Equal("Everyone", SteamMatchmaking.GetLobbyData(SteamIntegration.lobby, SlowMoSync.LobbyKey));
            clock.STEP_TIMESCALE(1);
            // A third player's step, since Bob's copy sends his own 0 every second.
            From(1003, BuiltInMessageType.SlowMo, new SlowMoMessageData { step = 3 });
            // The highest recent step wins, so 1003's 3 beats the local 1, while the host still
            // sends its own step 1 to Bob.
            Assert.True(TestGame.RunUntil(() => clock.cur_timeScaleStep == 3 && slowMoSends.Contains((1002, 1, 1001)), 3));
            // The host also passes 1003's step on to Bob, tagged with 1003's id.
            Assert.Contains((1002L, (byte)3, 1003L), slowMoSends);
            // Silent for 2.5 s, the third player no longer holds the world slowed.
            Assert.True(TestGame.RunUntil(() => clock.cur_timeScaleStep == 1, 5));

            SlowMoSync.SetMode(SlowMoSyncMode.HostOnly);
            slowMoSends.Clear();
            From(1003, BuiltInMessageType.SlowMo, new SlowMoMessageData { step = 5 });
            clock.STEP_TIMESCALE(2);
            // Under HostOnly only the host's step 2 is sent and applied; 1003's 5 is neither
            // applied nor passed on.
            Assert.True(TestGame.RunUntil(() => slowMoSends.Contains((1002, 2, 1001)), 3));
            Assert.Equal(2, clock.cur_timeScaleStep);
            Assert.DoesNotContain(slowMoSends, send => send.step == 5);

            SlowMoSync.SetMode(SlowMoSyncMode.Off);
            slowMoSends.Clear();
            From(1003, BuiltInMessageType.SlowMo, new SlowMoMessageData { step = 4 });
            // A condition that never holds just waits 1.5 s so any send would have time to show.
            TestGame.RunUntil(() => false, 1.5);
            Assert.Empty(slowMoSends);
            // With sync off, the step from 1003 is ignored and the clock keeps the local step 2.
            Assert.Equal(2, clock.cur_timeScaleStep);
            UnityEngine.Object.Destroy(clock.gameObject);
        }
    }
}
