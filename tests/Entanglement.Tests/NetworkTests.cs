/*
 * Runs a host and a second player process through the Steam lobby and checks what each side sees.
 * Each test calls TestGame.Hosting first. Bob is then started as a separate Player who joins by
 * passing the lobby's SteamID after "+connect_lobby". TestGame.RunUntil polls the game until a
 * condition holds on both sides, such as server collections, text Bob printed or lobby data.
 * Disposing Bob's Player ends his session, which later asserts see as his leaving. Server settings
 * are static and shared between tests, so a test that changes them puts them back in finally.
 */
using System;
using Entanglement.Network;
using Steamworks;
using Xunit;

namespace Entanglement.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// The lobby's SteamID is read at call time, so Hosting must already have made a lobby or
        /// there is no id to pass.
        /// </summary>
        private static Player JoinByInvite(string user, string name)
        {
            return TestGame.StartPlayer(user, name, "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString());
        }

        [Fact]
        public void AliceHostsBobFindsAndJoinsThemHeartbeatsFlowAndBobsLeavingIsSeen()
        {
            TestGame.Hosting();
            using (var bob = JoinByInvite("1002", "Bob"))
            {
                // RunUntil returns whether the condition came true in time, so asserting it turns
                // a timeout into a failure; both the host's user set and Bob's own output must
                // agree he joined.
                Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002) && bob.Printed("[Client] Joined Alice's server")));
                Assert.Equal("Bob", SteamIntegration.GetUserName(1002));
                // A joined user holds a nonzero byte id; the check after he leaves expects it back
                // at 0.
                Assert.NotEqual(0, SteamIntegration.GetByteId(1002));

                // A condition that is never true makes RunUntil simply run the game for its full
                // limit of 3. Bob's userBeats entry must still be under 2 after a run longer than
                // that.
                TestGame.RunUntil(() => false, 3);
                Assert.True(Server.instance.userBeats[1002] < 2f);

                bool found = false;
                // The callback sets found when any lobby in the returned list is the one Alice
                // hosts.
                var search = CallResult<LobbyMatchList_t>.Create((result, failed) =>
                {
                    for (int i = 0; i < result.m_nLobbiesMatching; i++)
                        found |= SteamMatchmaking.GetLobbyByIndex(i) == SteamIntegration.lobby;
                });
                // The string filter has to be added before RequestLobbyList, because Steam applies
                // lobby filters to the next list request.
                SteamMatchmaking.AddRequestLobbyListStringFilter("entanglement", "true", ELobbyComparison.k_ELobbyComparisonEqual);
                search.Set(SteamMatchmaking.RequestLobbyList());
                Assert.True(TestGame.RunUntil(() => found));
                Assert.Equal("Alice", SteamMatchmaking.GetLobbyData(SteamIntegration.lobby, "host_name"));
                SteamIntegration.LobbyOccupancy(SteamIntegration.lobby, out int players, out int maxPlayers, out int open);
                // With the default maxPlayers of 8 (the value restored elsewhere in this file),
                // the expected tuple is (2, 8, 6): Alice and Bob in, six open slots.
                Assert.Equal((2, Server.maxPlayers, Server.maxPlayers - 2), (players, maxPlayers, open));
            }
            // The using block has disposed Bob's process by now, so the server must notice he is
            // gone and free his byte id.
            Assert.True(TestGame.RunUntil(() => !Server.instance.connectedUsers.Contains(1002)));
            Assert.Equal(0, SteamIntegration.GetByteId(1002));
        }

        [Fact]
        public void KickedBobLeavesBannedBobIsRefusedUntilUnbannedAndStoppingDisconnectsHim()
        {
            TestGame.Hosting();
            using (var bob = JoinByInvite("1002", "Bob"))
            {
                Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002)));
                // The ban is recorded before the kick, so Bob's rejoin below is refused rather
                // than admitted.
                BanList.BanUser(1002, "Bob");
                Server.instance.KickUser(1002, "Bob", DisconnectReason.Banned);
                // The lobby member count dropping to 1 shows that only Alice is left in the Steam
                // lobby.
                Assert.True(TestGame.RunUntil(() => bob.Printed("You are banned from this server.")
                    && SteamMatchmaking.GetNumLobbyMembers(SteamIntegration.lobby) == 1));
            }
            // Second join attempt while banned: Bob sees the same message and never enters
            // connectedUsers.
            using (var bob = JoinByInvite("1002", "Bob"))
            {
                Assert.True(TestGame.RunUntil(() => bob.Printed("You are banned from this server.")));
                Assert.DoesNotContain(1002L, Server.instance.connectedUsers);
            }

            BanList.UnbanUser(1002, "Bob");
            using (var bob = JoinByInvite("1002", "Bob"))
            {
                Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002)));
                // StopHosting reports success. The asserts after it expect no Server instance, the
                // client node active again and no lobby.
                Assert.True(Server.StopHosting());
                Assert.True(TestGame.RunUntil(() => bob.Printed("The host closed the server.")));
                Assert.Null(Server.instance);
                Assert.Same(Client.instance, Node.activeNode);
                Assert.False(SteamIntegration.hasLobby);
            }
        }

        [Fact]
        public void LobbyOptionsReachTheLobbyData()
        {
            TestGame.Hosting();
            // These are static settings; UpdateLobbyConfig copies them into the lobby data read
            // back below.
            Server.maxPlayers = 4;
            Server.isLocked = true;
            Server.clientTeleport = true;
            try
            {
                Server.instance.UpdateLobbyConfig();
                Assert.Equal(4, SteamMatchmaking.GetLobbyMemberLimit(SteamIntegration.lobby));
                Assert.Equal("1", SteamMatchmaking.GetLobbyData(SteamIntegration.lobby, "locked"));
                Assert.Equal("1", SteamMatchmaking.GetLobbyData(SteamIntegration.lobby, Server.TeleportKey));
            }
            finally
            {
                // Restoring the defaults and pushing them again keeps later tests, which share the
                // same static server and lobby, from seeing 4 slots or a locked lobby.
                Server.maxPlayers = 8;
                Server.isLocked = false;
                Server.clientTeleport = false;
                Server.instance.UpdateLobbyConfig();
            }
        }

        [Theory]
        [InlineData(2, 0, 19, false)]
        [InlineData(2, 2, 19, false)]
        [InlineData(2, 1, 18, false)]
        [InlineData(2, 1, 19, true)]
        public void OnlySupportedVersionsAreAdmitted(int major, int minor, int revision, bool admitted)
        {
            TestGame.Hosting();
            // The major version goes in the high byte and the minor in the low byte, so 2.1 packs
            // to 0x0201 = 513. Of the cases here, only 2.1 with revision 19 is admitted; a
            // different minor or revision 18 is refused.
            Server.instance.OnConnectionRequest(1999, new ConnectionMessageData
            {
                packedVersion = (ushort)(major << 8 | minor),
                revision = (byte)revision
            });
            Assert.Equal(admitted, Server.instance.connectedUsers.Contains(1999));
            // Dropped in every case so that an admitted 1999 does not linger in connectedUsers for
            // later tests.
            Server.instance.DropUser(1999);
        }
    }
}
