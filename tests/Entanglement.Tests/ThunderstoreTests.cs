/*
 * Drives the package-download flow in a running test game. The host is offered a package on the
 * wrist menu and accepts it. The lobby then advertises the installed package, so a second player's
 * join is held until he accepts and downloads it too. Other tests check that a requested map
 * matching a package is offered as that package rather than streamed. They also check that the
 * online index and a manager folder's manifest name packages, and that the download gate holds
 * joins and level loads while an offer is pending. Press and Ring work the host's menu and read
 * its ring label.
 */
using System.IO;
using Entanglement.Compat.CustomMaps;
using Entanglement.Network;
using Entanglement.Sync;
using StressLevelZero.UI.Radial;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Entanglement.Tests
{
    public class ThunderstoreTests
    {
        /// <summary>
        /// RunUntil with a predicate that is never true just lets 0.5 s of game time pass. The
        /// press is then retried for up to 5 s, and a failure's message is the label that never
        /// appeared.
        /// </summary>
        private static void Press(string label)
        {
            // Past the menu's click cooldown, then as soon as the page shows the item.
            TestGame.RunUntil(() => false, 0.5);
            Assert.True(TestGame.RunUntil(() => PopUpMenuView.instance.Press(label), 5), label);
        }

        /// <summary>
        /// Returns the text of the first TextMeshProUGUI whose parent is named
        /// EntanglementDownloadPie. It returns an empty string when there is none, so callers can
        /// call StartsWith before the ring exists.
        /// </summary>
        private static string Ring()
        {
            foreach (var text in Object.FindObjectsOfType<TextMeshProUGUI>())
                if (text.transform.parent && text.transform.parent.name == "EntanglementDownloadPie")
                    return text.text;
            return "";
        }

        [Fact]
        public void AliceAcceptsAPackageOnTheMenuThenBobsJoinWaitsUntilHeHasDownloadedIt()
        {
            TestGame.Hosting();
            string map = Path.Combine(CustomMapsPatch.customMapsPath, "Test_Map.bcm");
            Thunderstore.OfferPackage(0L, new ThunderstorePackage { author = "MapAuthor", name = "Test_Map", version = "1.0.0", displayName = "Test_Map" }, FileTransferCategory.CustomMap, "", "", false);
            // Waits for the ring to show the offer before the menu is worked, since Press can only
            // find items that are already listed.
            Assert.True(TestGame.RunUntil(() => Ring().StartsWith("Download Test_Map")));
            Press("Test_Map");
            // The accept item is matched by its label as the menu clips it, so the text must equal
            // that clipped form.
            Press("Accept Thundersto...");
            // Both conditions are needed: the file on disk and the manager idle, so the lobby
            // update below sees a finished install.
            Assert.True(TestGame.RunUntil(() => File.Exists(map) && !Thunderstore.IsBusy));

            // The lobby lists the package Alice's manager installed; Bob lacks it.
            Server.instance.UpdateLobbyConfig();
            // The lobby value names the package as author/name/version.
            Assert.Equal("MapAuthor/Test_Map/1.0.0", SteamMatchmaking.GetLobbyData(SteamIntegration.lobby, ModDependency.LobbyKey));
            // Occupancy is read before Bob starts so the browser entry he types matches the "Alice
            // players/max" text he is shown.
            SteamIntegration.LobbyOccupancy(SteamIntegration.lobby, out int players, out int max, out _);
            using (var bob = TestGame.StartPlayer("1002", "Bob"))
            {
                foreach (string line in new[] { "Entanglement Redux", "Server Browser", Server.isLocked ? "Alice locked" : "Alice " + players + "/" + max })
                    bob.Type(line);
                Assert.True(TestGame.RunUntil(() => bob.Printed("Please accept the host's packages"), 30), bob.ToString());
                // While Bob sits at the package prompt he is not yet among the host's connected
                // users; his join is being held.
                Assert.DoesNotContain(1002, Server.instance.connectedUsers);
                bob.Type("Test_Map");
                bob.Type("Accept Thundersto...");
                // Both his finished-download log and his admission must appear within 30 s,
                // showing the held join completes once he has the package.
                Assert.True(TestGame.RunUntil(() => bob.Printed("[Thunderstore] Finished MapAuthor/Test_Map/1.0.0") && Server.instance.connectedUsers.Contains(1002), 30));
                // The wrist ring's label as it changed: the offer, then the download.
                Assert.True(bob.Printed("[Text EntanglementDownloadPie] Download Test_Map") && bob.Printed("[Text EntanglementDownloadPie] Test_Map 1.0.0 | "));
                // The version notice is checked word for word, with both version numbers.
                Assert.True(bob.Printed("Entanglement Redux is out of date. Yours: 2.1.0. Latest: 9.0.0."));
            }
        }

        [Fact]
        public void AMapAskedForThatIsAPackageIsOfferedAsThePackageInsteadOfSent()
        {
            TestGame.Hosting();
            Directory.CreateDirectory(CustomMapsPatch.customMapsPath);
            string map = Path.Combine(CustomMapsPatch.customMapsPath, "Test_Map.bcm");
            // The map file is written only if absent and deleted only if written here, so a file
            // that already existed survives the test.
            bool made = !File.Exists(map);
            if (made)
                File.WriteAllText(map, "map");
            using (var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString()))
            {
                // Either state is enough to go on: Bob held at the package prompt, or already
                // connected.
                Assert.True(TestGame.RunUntil(() => bob.Printed("Please accept the host's packages") || Server.instance.connectedUsers.Contains(1002), 30));
                // Calls the request handler directly, as if Bob had asked the host for the map
                // file.
                CustomMapSync.OnMapRequested(1002, "Test_Map.bcm");
                Assert.True(TestGame.RunUntil(() => bob.Printed("Waiting on you to accept Test_Map.bcm.")), bob.ToString());
                // No file transfer may have started; the map went out as a package offer instead.
                Assert.False(bob.Printed("[Sync] Receiving Test_Map.bcm"));
            }
            if (made)
                File.Delete(map);
        }

        [Fact]
        public void TheCatalogueAndManifestsNamePackages()
        {
            // The value is discarded; only the effect of reading TestGame.Host matters here.
            _ = TestGame.Host;
            Assert.True(TestGame.RunUntil(() => ThunderstoreIndex.OnlineReady));
            // TryKnowsPackage returns true when the index can answer. Then exists says whether the
            // package is listed and latest gives its newest version.
            Assert.True(ThunderstoreIndex.TryKnowsPackage("MapAuthor", "Test_Map", out bool exists, out string latest) && exists);
            Assert.Equal("1.0.0", latest);
            // A name the index lacks still gets an answer, with exists false.
            Assert.True(ThunderstoreIndex.TryKnowsPackage("MapAuthor", "No_Map", out exists, out _) && !exists);

            // A manager's folder is <Author>-<Name>, holding the manifest.
            string folder = Path.Combine(TestGame.NewDir(), "SomeAuthor-Some_Pack", "Maps");
            Directory.CreateDirectory(folder);
            // The manifest sits one level up, in SomeAuthor-Some_Pack. The author comes from the
            // folder name before the dash; name and version come from the manifest.
            File.WriteAllText(Path.Combine(folder, "..", "manifest.json"), "{\"name\":\"Some_Pack\",\"version_number\":\"2.0.1\"}");
            File.WriteAllText(Path.Combine(folder, "Some.bcm"), "map");
            Assert.True(Thunderstore.TryMatchFile(Path.Combine(folder, "Some.bcm"), out var package));
            Assert.Equal(("SomeAuthor", "Some_Pack", "2.0.1"), (package.author, package.name, package.version));
        }

        [Fact]
        public void DependenciesThunderstoreLacksLeaveNoDownloadShowing()
        {
            _ = TestGame.Host;
            Thunderstore.InstallCustomContentDependencies();
            // Waits up to 5 s for TryGetProgress to report no download at all.
            Assert.True(TestGame.RunUntil(() => !Thunderstore.TryGetProgress(out _, out _, out _, out _), 5));
        }

        [Fact]
        public void TheGateHoldsJoinsAndLevelsWhileADownloadWaitsAndReleasesThemAfter()
        {
            TestGame.Hosting();
            CSteamID lobby = SteamIntegration.lobby;
            // With nothing pending, a level load is not held.
            Assert.False(DownloadGate.TryHoldScene(2, false));

            // A lobby needing content we lack holds the join and offers it; declining cancels.
            SteamMatchmaking.SetLobbyData(lobby, ModDependency.LobbyKey, "MapAuthor/Other_Map/1.0.0");
            // Holding the join also queues the offer, whose label is the package name.
            Assert.True(DownloadGate.TryDeferJoin(lobby));
            Assert.Equal("Other_Map", Thunderstore.GetPending()[0].label);
            // Asking again while the offer is still pending holds the join again.
            Assert.True(DownloadGate.TryDeferJoin(lobby));
            // A level the host loads meanwhile waits too, and loads once nothing is pending.
            Assert.True(DownloadGate.TryHoldScene(3, false));
            // Declining clears the pending offer, which lets the held level through on a later
            // tick.
            Thunderstore.DeclineAllPending();
            // The gate ticks with the client; Alice hosts, so it is ticked here.
            Assert.True(TestGame.RunUntil(() => { DownloadGate.Tick(); return SceneManager.GetActiveScene().buildIndex == 3; }));
            SteamMatchmaking.SetLobbyData(lobby, ModDependency.LobbyKey, "");
            // With the lobby listing no content, nothing is deferred.
            Assert.False(DownloadGate.TryDeferJoin(lobby));
            // Returns to scene 0 so later tests do not start in level 3.
            StressLevelZero.Utilities.BoneworksSceneManager.LoadScene(0);
        }
    }
}
