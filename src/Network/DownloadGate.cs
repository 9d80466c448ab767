/*
 * Keeps a joining client out of a Steam lobby, or off a new level, until the downloads it needs
 * have finished. Before joining, TryDeferJoin records a pending lobby and either waits on missing
 * packages and content or offers the host's map; Tick then runs ContinueDeferredJoin, which calls
 * BeginSteamJoin once everything is local or cancels with a notice. After joining, TryHoldScene
 * parks a scene index, and ReleaseHeldScene loads it once NeedsHold turns false; ExpectMap adds a
 * named map file to that hold. All state lives in shared static fields, so nothing advances unless
 * Tick keeps being called.
 */
using System;
using MelonLoader;
using Steamworks;
using Entanglement.Patching;
using Entanglement.Sync;
using Entanglement.UI;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// Holds a joiner in their own scene between LoadPlayRig and arena load while downloads run.
    /// File transfer/Thunderstore defer narrow to map/packages; normal lobby joins still BeginSteamJoin.
    /// </summary>
    public static class DownloadGate
    {
        /// <summary>
        /// Set by OnJoinedServer and read by IsGated; the getter clears it after the settle window.
        /// </summary>
        static bool joining;
        static float joinTime;
        /// <summary>
        /// A value of -1 means no scene load is being held.
        /// </summary>
        static int heldScene = -1;

        // Deferral waiting for a host map.
        static CSteamID pendingLobby = CSteamID.Nil;
        /// <summary>
        /// Map file awaited for pendingLobby; it is null while the deferral waits on packages.
        /// </summary>
        static string pendingFile;
        static bool waitingPackages;
        /// <summary>
        /// Records that a transfer was seen during this deferral, so an idle end can be told apart
        /// from a download that never started.
        /// </summary>
        static bool sawDownload;
        /// <summary>
        /// Unscaled start time of the deferral, measured against offerWaitSeconds.
        /// </summary>
        static float deferTime;
        /// <summary>
        /// Throttle time for KeepDownloadsOpen; it is zeroed on every new deferral, so the next
        /// tick reopens the radial at once.
        /// </summary>
        static float nextForceOpen;
        /// <summary>
        /// Only meaningful while heldScene &gt;= 0.
        /// </summary>
        static bool heldReload;
        /// <summary>
        /// Map expected through file transfer after joining; expectTime is when ExpectMap set it.
        /// </summary>
        static string expectedFile;
        static float expectTime;

        /// <summary>
        /// IsGated stays true for this many seconds after joining, even when nothing is
        /// downloading.
        /// </summary>
        const float minSettleSeconds = 3.0f;
        /// <summary>
        /// Timeout, in seconds of unscaled time, shared by the package, map and expected-file
        /// waits.
        /// </summary>
        const float offerWaitSeconds = 180f;
        /// <summary>
        /// Minimum gap, in seconds, between forced reopenings of the downloads radial.
        /// </summary>
        const float forceOpenEvery = 4f;

        /// <summary>Called once when this machine finished LoadPlayRig (joiners only).</summary>
        public static void OnJoinedServer()
        {
            // Hosts never pass through the join gate.
            if (Node.isServer)
            {
                return;
            }

            joining = true;
            joinTime = Time.time;
        }

        public static void Reset()
        {
            // The timers, sawDownload and heldReload are left alone; they are rewritten when a new
            // deferral or hold starts, and heldReload is ignored while heldScene is -1.
            joining = false;
            heldScene = -1;
            expectedFile = null;
            pendingLobby = CSteamID.Nil;
            pendingFile = null;
            waitingPackages = false;
        }

        public static void BeginDeferredJoin(CSteamID lobbyId, bool packages)
        {
            // A Nil lobby is ignored and any current deferral is kept.
            if (lobbyId == CSteamID.Nil)
            {
                return;
            }

            pendingLobby = lobbyId;
            waitingPackages = packages;
            pendingFile = null;
            sawDownload = false;
            // Unscaled time, so the timeouts are not affected by the game's time scale.
            deferTime = UnityEngine.Time.unscaledTime;
            nextForceOpen = 0f;
        }

        public static void CancelDeferredJoin(string reason)
        {
            // Nothing is pending, so no notice is shown.
            if (pendingLobby == CSteamID.Nil && !waitingPackages && string.IsNullOrEmpty(pendingFile))
            {
                return;
            }

            pendingLobby = CSteamID.Nil;
            pendingFile = null;
            waitingPackages = false;
            if (!string.IsNullOrEmpty(reason))
            {
                GameNotify.Show(reason, 6f);
            }
        }

        /// <summary>Cancel a deferred join if the consent prompt maps to the file/packages we were waiting on.</summary>
        public static void CancelDeferredJoinIfRequired(string fileName, bool isMapOffer)
        {
            // While waiting on packages, any declined offer cancels; while waiting on a map, only
            // a map offer whose name matches pendingFile, ignoring case, does.
            if (pendingLobby == CSteamID.Nil)
            {
                return;
            }

            if (waitingPackages)
            {
                CancelDeferredJoin("You declined the download, so you can't join.");
                return;
            }

            if (string.IsNullOrEmpty(pendingFile))
            {
                return;
            }

            if (isMapOffer && string.Equals(pendingFile, fileName, StringComparison.OrdinalIgnoreCase))
            {
                CancelDeferredJoin("You declined the download, so you can't join.");
            }
        }

        /// <summary>
        /// True while we should defer a file-transfer map offer until the host's package finishes.
        /// </summary>
        public static bool TryDeferJoin(CSteamID lobbyId)
        {
            // A true result tells the caller not to join yet. Checks run in order: an existing
            // deferral for this lobby, then packages, then the host's map.
            if (lobbyId == CSteamID.Nil)
            {
                return false;
            }

            // Package deferral wins over file transfer (e.g. modded map + code mods).
            if (pendingLobby == lobbyId && (waitingPackages || !string.IsNullOrEmpty(pendingFile)))
            {
                // A repeat call for the same lobby keeps the current deferral instead of starting
                // a new offer.
                return true;
            }

            if (TryDeferPackages(lobbyId))
            {
                return true;
            }

            string mapFile = CustomMapSync.LobbyMapFile(lobbyId);
            // No map is set, or it is already installed, so the join goes ahead.
            if (string.IsNullOrEmpty(mapFile) || CustomMapSync.HasLocalMap(mapFile))
            {
                return false;
            }

            string packed = SteamMatchmaking.GetLobbyData(lobbyId, "map_ts");
            // An unpublished map does not block the join here; the user is told to bring the file
            // in after joining.
            if (!TryParsePackage(packed, out ThunderstorePackage package))
            {
                GameNotify.Show(
                    "Host map " + mapFile + " is not on Thunderstore. Join if you have it, or take the file once you are in.",
                    8f);
                return false;
            }

            // Example: the lobby map is missing and map_ts is "a/b/1.0.0". The deferral records
            // that file, offers package a/b 1.0.0, and returns true.
            pendingLobby = lobbyId;
            pendingFile = mapFile;
            waitingPackages = false;
            sawDownload = false;
            deferTime = UnityEngine.Time.unscaledTime;
            nextForceOpen = 0f;

            Thunderstore.OfferPackage(0L, package, FileTransferCategory.CustomMap, mapFile, "", false);
            GameNotify.Show("You need " + mapFile + " before you can join.", 8f);
            GameRadial.ForceOpenDownloads();
            return true;
        }

        static bool TryDeferPackages(CSteamID lobbyId)
        {
            // Returns false only when the mods validate and no content is missing.
            if (ModDependency.TryValidateLobbyMods(lobbyId, out string validateError) && ModDependency.MissingContentCount == 0)
            {
                return false;
            }

            int pkgMissing = ModDependency.DownloadMissingFromThunderstore();
            int contentMissing = ModDependency.OfferMissingContent();
            // A validation error with nothing left to download still defers, so the lobby is
            // re-checked once transfers go idle.
            if (pkgMissing <= 0 && contentMissing <= 0 && string.IsNullOrEmpty(validateError))
            {
                return false;
            }

            GameRadial.ForceOpenDownloads();

            // Missing code mods block the join without recording a pending lobby, because a
            // restart is needed; nothing resumes this join.
            if (pkgMissing > 0)
            {
                GameNotify.Show(
                    "You are missing code mods. Accept them, restart Boneworks, then try again.",
                    8f);
                return true;
            }

            pendingLobby = lobbyId;
            pendingFile = null;
            waitingPackages = true;
            sawDownload = false;
            deferTime = UnityEngine.Time.unscaledTime;
            nextForceOpen = 0f;
            GameNotify.Show("Please accept the host's packages. You will be able to join then :)", 8f);
            return true;
        }

        static bool TryStartMapDefer(CSteamID lobbyId)
        {
            // Runs after the packages settle and keeps pendingLobby. Unlike TryDeferJoin, it
            // returns true even for an unpublished map, after cancelling, so the caller does not
            // join.
            string mapFile = CustomMapSync.LobbyMapFile(lobbyId);
            if (string.IsNullOrEmpty(mapFile) || CustomMapSync.HasLocalMap(mapFile))
            {
                return false;
            }

            string packed = SteamMatchmaking.GetLobbyData(lobbyId, "map_ts");
            if (!TryParsePackage(packed, out ThunderstorePackage package))
            {
                CancelDeferredJoin("Host is on " + mapFile + ", which is not published. Ask them to switch maps.");
                return true;
            }

            waitingPackages = false;
            pendingFile = mapFile;
            sawDownload = false;
            deferTime = UnityEngine.Time.unscaledTime;
            nextForceOpen = 0f;
            Thunderstore.OfferPackage(0L, package, FileTransferCategory.CustomMap, mapFile, "", false);
            GameNotify.Show("You need " + mapFile + " before you can join.", 8f);
            GameRadial.ForceOpenDownloads();
            return true;
        }

        /// <summary>
        /// Blocks a scene hop while downloads run. Returns true when the load was queued for later.
        /// </summary>
        public static bool TryHoldScene(int sceneIndex, bool reload)
        {
            // Only the latest held scene is kept; each call overwrites heldScene and heldReload.
            if (!NeedsHold())
            {
                return false;
            }

            heldScene = sceneIndex;
            heldReload = reload;
            if (Client.instance != null)
            {
                Client.instance.pendingScene = sceneIndex;
            }

            GameNotify.Show("Still downloading. The level will wait.", 6f);
            GameRadial.ForceOpenDownloads();
            return true;
        }

        /// <summary>A file-transfer map is coming; hold the arena until it lands (or is canceled).</summary>
        public static void ExpectMap(string fileName)
        {
            // An empty name or a map already installed adds no hold.
            if (string.IsNullOrEmpty(fileName) || CustomMapSync.HasLocalMap(fileName))
            {
                return;
            }

            expectedFile = fileName;
            expectTime = UnityEngine.Time.unscaledTime;
            GameRadial.ForceOpenDownloads();
        }

        /// <summary>Called by Client.Tick while joining.</summary>
        public static void Tick()
        {
            // The expected file is checked before the held scene is released, so a map that lands
            // during this tick frees the scene in the same tick.
            KeepDownloadsOpen();
            ReleaseExpectedIfReady();
            ContinueDeferredJoin();
            ReleaseHeldScene();
        }

        public static bool IsGated
        {
            get
            {
                // The first false result after the settle window clears joining, so later reads
                // return at once.
                if (Node.isServer || !joining)
                {
                    return false;
                }

                if (NeedsHold())
                {
                    return true;
                }

                // This uses scaled Time.time, like joinTime, while the other timers use unscaled
                // time.
                if (Time.time - joinTime < minSettleSeconds)
                {
                    return true;
                }

                joining = false;
                return false;
            }
        }

        static void KeepDownloadsOpen()
        {
            // The radial is reopened only while an offer is still waiting for consent.
            if (!Thunderstore.HasPending && !FileTransferManager.HasPendingConsent)
            {
                return;
            }

            if (UnityEngine.Time.unscaledTime < nextForceOpen)
            {
                return;
            }

            nextForceOpen = UnityEngine.Time.unscaledTime + forceOpenEvery;
            GameRadial.ForceOpenDownloads();
        }

        static void ContinueDeferredJoin()
        {
            if (pendingLobby == CSteamID.Nil)
            {
                return;
            }

            // Wait while a Steam lobby is still held; the join is only started after it has been
            // left.
            if (SteamIntegration.hasLobby)
            {
                return;
            }

            if (Thunderstore.IsBusy || FileTransferManager.HasActiveDownloads)
            {
                sawDownload = true;
            }

            if (waitingPackages)
            {
                // Package branch: wait for every offer to be answered and every transfer to end
                // before validating again.
                if (Thunderstore.HasPending || FileTransferManager.HasPendingConsent)
                {
                    return;
                }

                if (Thunderstore.IsBusy || FileTransferManager.HasActiveDownloads)
                {
                    return;
                }

                ModDependency.TryValidateLobbyMods(pendingLobby, out string validateError);
                if (ModDependency.MissingContentCount > 0 || !string.IsNullOrEmpty(validateError))
                {
                    // Missing content with nothing pending is allowed up to 180 s from deferTime,
                    // then the join is dropped.
                    if (UnityEngine.Time.unscaledTime - deferTime > offerWaitSeconds)
                    {
                        CancelDeferredJoin("Downloads didn't finish, you didn't join the lobby");
                    }
                    return;
                }

                // Packages are done; if the host's map is still missing, this turns the deferral
                // into a map wait for the same lobby.
                if (TryStartMapDefer(pendingLobby))
                {
                    return;
                }

                // The pending state is cleared before BeginSteamJoin, so later ticks cannot start
                // the join a second time.
                CSteamID join = pendingLobby;
                pendingLobby = CSteamID.Nil;
                waitingPackages = false;
                pendingFile = null;
                Client.instance?.BeginSteamJoin(join);
                return;
            }

            if (string.IsNullOrEmpty(pendingFile))
            {
                return;
            }

            // The map is installed and all transfers are idle, so the join starts.
            if (CustomMapSync.HasLocalMap(pendingFile)
                && !Thunderstore.IsBusy
                && !FileTransferManager.HasActiveDownloads
                && !Thunderstore.HasPending
                && !FileTransferManager.HasPendingConsent)
            {
                CSteamID join = pendingLobby;
                pendingLobby = CSteamID.Nil;
                pendingFile = null;
                Client.instance?.BeginSteamJoin(join);
                return;
            }

            // Example: an offer is accepted and its transfer ends at t=40 s, but the map is still
            // absent, so settled is true and the join is cancelled at once. If nothing was ever
            // downloaded, the join is cancelled at 180 s.
            bool settled = sawDownload
                && !Thunderstore.IsBusy
                && !FileTransferManager.HasActiveDownloads
                && !Thunderstore.HasPending
                && !FileTransferManager.HasPendingConsent;

            bool timedOut = !sawDownload
                && (UnityEngine.Time.unscaledTime - deferTime > offerWaitSeconds);

            if (settled || timedOut)
            {
                CancelDeferredJoin("Map download has failed. So you have not joined");
            }
        }

        static void ReleaseHeldScene()
        {
            // Hold the scene while any transfer, offer or expected map is outstanding.
            if (heldScene < 0 || NeedsHold())
            {
                return;
            }

            // The hold is cleared before loading, so the load is not repeated on the next tick.
            int idx = heldScene;
            bool reload = heldReload;
            heldScene = -1;
            heldReload = false;

            ClientSceneGate.AllowNetworkLoad();
            if (Client.instance != null)
            {
                Client.instance.pendingScene = idx;
            }

            StressLevelZero.Utilities.BoneworksSceneManager.LoadScene(idx);
            // When the held load was a reload of the scene the client is already in, ClientReady
            // is broadcast reliably after LoadScene.
            if (reload && Client.instance != null && Client.instance.currentScene == idx)
            {
                NetworkMessage ready = NetworkMessage.CreateMessage(BuiltInMessageType.ClientReady, new EmptyMessageData());
                if (ready != null)
                {
                    Node.activeNode?.BroadcastMessage(NetworkChannel.Reliable, ready.GetBytes());
                }
            }
        }

        static void ReleaseExpectedIfReady()
        {
            if (string.IsNullOrEmpty(expectedFile))
            {
                return;
            }

            // The map arrived, so the hold is dropped without a notice.
            if (CustomMapSync.HasLocalMap(expectedFile))
            {
                expectedFile = null;
                return;
            }

            // While transfers or offers are active, the timeout does not end the wait.
            if (Thunderstore.IsBusy || Thunderstore.HasPending
                || FileTransferManager.HasActiveDownloads || FileTransferManager.HasPendingConsent)
            {
                return;
            }

            // After 180 s from ExpectMap with no transfer activity, the user is told they declined
            // the map and a client is disconnected.
            if (UnityEngine.Time.unscaledTime - expectTime < offerWaitSeconds)
            {
                return;
            }

            GameNotify.Show("You declined the map download, so you are unable to join the host.", 6f);
            expectedFile = null;
            if (!Node.isServer && Client.instance != null)
            {
                Client.instance.DisconnectFromServer(false);
            }
        }

        static bool NeedsHold()
        {
            // True while any Thunderstore or file-transfer work is pending or running, or while an
            // expected map is still absent.
            if (Thunderstore.IsBusy || Thunderstore.HasPending
                || FileTransferManager.HasActiveDownloads || FileTransferManager.HasPendingConsent)
            {
                return true;
            }

            return !string.IsNullOrEmpty(expectedFile) && !CustomMapSync.HasLocalMap(expectedFile);
        }

        static bool TryParsePackage(string packed, out ThunderstorePackage package)
        {
            package = default;
            // The string must be "author/name/version" with three tokens that each pass
            // Thunderstore.IsToken; the name doubles as the display name. For example, "a/b/1.0.0"
            // yields author a, name b and version 1.0.0.
            if (string.IsNullOrEmpty(packed))
            {
                return false;
            }

            string[] parts = packed.Split('/');
            if (parts.Length != 3)
            {
                return false;
            }

            if (!Thunderstore.IsToken(parts[0]) || !Thunderstore.IsToken(parts[1]) || !Thunderstore.IsToken(parts[2]))
            {
                return false;
            }

            package.author = parts[0];
            package.name = parts[1];
            package.version = parts[2];
            package.displayName = parts[1];
            return true;
        }
    }
}
