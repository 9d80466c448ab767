/*
 * Drives the mod's multiplayer radial menu through the game's own radial PageView on the player
 * rig's UI panel. Each screen is a list of Entry values laid out onto compass slots, with Back
 * always at SOUTH. Show only queues the page, and Tick renders it once Bind has found the panel,
 * so Tick must be called regularly. Button callbacks rebuild and re-queue their page to refresh
 * labels, and all of them share one 0.35 s click debounce. The server browser fills from an
 * asynchronous Steam lobby search, and the player, download and ban lists go through one pager
 * that shows five items per page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;
using Entanglement.Sync;
using Entanglement.Voice;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;
using SLZPopUp = StressLevelZero.UI.Radial.PopUpMenuView;

namespace Entanglement.UI
{
    public static class GameRadial
    {
        /// <summary>
        /// One wheel button before layout. A wide entry lets Fit keep up to 40 characters instead
        /// of 18.
        /// </summary>
        private struct Entry
        {
            public string label;
            public Action action;
            public bool wide;

            public Entry(string label, Action action, bool wide = false)
            {
                this.label = label;
                this.action = action;
                this.wide = wide;
            }
        }

        /// <summary>
        /// Cache for Slots(), built on first use.
        /// </summary>
        private static StressLevelZero.UI.Radial.PageItem.Directions[] slots;
        private static StressLevelZero.UI.PageView pageView;
        /// <summary>
        /// Page waiting for Tick to render it. Show overwrites it, so if several Show calls come
        /// before one Tick, only the last is rendered.
        /// </summary>
        private static StressLevelZero.UI.Radial.Page pending;
        /// <summary>
        /// Chooses between ChangePage when true and Render when false for the pending page. Tick
        /// sets it back to true after each render.
        /// </summary>
        private static bool animateNext = true;
        /// <summary>
        /// Unscaled time before which clicks are ignored. Every wrapped button and Open share it.
        /// </summary>
        private static float nextClick;
        /// <summary>
        /// Set while the server browser is on screen, so a lobby search that finishes later only
        /// redraws the browser if the user is still there.
        /// </summary>
        private static bool viewingServers;

        /// <summary>
        /// Seven directions in a fixed order that leaves out SOUTH, which every page keeps for
        /// Back. Entry i goes to slot i, so a page holds at most seven entries.
        /// </summary>
        private static StressLevelZero.UI.Radial.PageItem.Directions[] Slots()
        {
            if (slots != null)
                return slots;
            slots = new StressLevelZero.UI.Radial.PageItem.Directions[]
            {
                StressLevelZero.UI.Radial.PageItem.Directions.NORTH,
                StressLevelZero.UI.Radial.PageItem.Directions.NORTHEAST,
                StressLevelZero.UI.Radial.PageItem.Directions.EAST,
                StressLevelZero.UI.Radial.PageItem.Directions.SOUTHEAST,
                StressLevelZero.UI.Radial.PageItem.Directions.SOUTHWEST,
                StressLevelZero.UI.Radial.PageItem.Directions.WEST,
                StressLevelZero.UI.Radial.PageItem.Directions.NORTHWEST,
            };
            return slots;
        }

        /// <summary>
        /// Global debounce measured in unscaled time, so slow motion does not stretch it. For
        /// example, a click at t=10.0 blocks further clicks until t=10.35. A blocked call returns
        /// false and does not move the window.
        /// </summary>
        public static bool AllowClick()
        {
            if (Time.unscaledTime < nextClick)
                return false;
            nextClick = Time.unscaledTime + 0.35f;
            return true;
        }

        /// <summary>
        /// Wraps a button action so it goes through AllowClick first. The wrapper still works when
        /// the action is null: it consumes the debounce window and then does nothing.
        /// </summary>
        private static Action Once(Action action)
        {
            return delegate
            {
                if (!AllowClick())
                    return;
                action?.Invoke();
            };
        }

        /// <summary>
        /// The cached view and queued page belong to the previous scene's rig. Clearing them makes
        /// Bind search again and stops a stale page from being rendered.
        /// </summary>
        public static void OnSceneWasInitialized()
        {
            pageView = null;
            pending = null;
        }

        /// <summary>
        /// Applies the queued page. It must be polled regularly, because Show never renders
        /// directly.
        /// </summary>
        public static void Tick()
        {
            if (pending == null)
                return;
            // If the panel cannot be found yet, pending is kept and the next Tick tries again.
            if (!Bind())
                return;
            if (animateNext)
                pageView.ChangePage(pending);
            else
                pageView.Render(pending);
            pending = null;
            // Resets the flag so a later Show call that passes no animate argument still animates.
            animateNext = true;
        }

        /// <summary>
        /// Opens the hub. A click inside the debounce window returns true without doing anything.
        /// The method returns false only when the UI panel cannot be found.
        /// </summary>
        public static bool Open()
        {
            if (!AllowClick())
                return true;
            if (!Bind())
                return false;
            ShowHub();
            return true;
        }

        /// <summary>
        /// Finds and caches the game's PageView. The cached view is reused while the Unity object
        /// is alive and has a home page.
        /// </summary>
        private static bool Bind()
        {
            if (pageView && pageView.m_HomePage != null)
                return true;

            GameObject rig = null;

            // Looks for the rig first through PlayerScripts, then through the ModThatIsNotMod rig
            // manager.
            if (PlayerScripts.playerRig)
                rig = PlayerScripts.playerRig.gameObject;
            if (!rig)
                rig = ModThatIsNotMod.Player.GetRigManager();
            if (!rig)
                return false;

            // The panel path is fixed. If any part of it is missing, binding fails and callers
            // give up for now.
            var panel = rig.transform.Find("[UIRig]/PLAYERUI/panel_Default");
            if (!panel)
                return false;

            // Succeeds only if the component exists and already has its home page. Otherwise the
            // next call searches again.
            pageView = panel.GetComponent<StressLevelZero.UI.PageView>();
            return pageView != null && pageView.m_HomePage != null;
        }

        /// <summary>
        /// Only records the page and the animation choice. Tick renders it later.
        /// </summary>
        private static void Show(StressLevelZero.UI.Radial.Page page, bool animate = true)
        {
            pending = page;
            animateNext = animate;
        }

        /// <summary>
        /// Returns to the game's own home page. It also leaves the browser state, so a late lobby
        /// search cannot pull the user back to the server list.
        /// </summary>
        private static void ShowHome()
        {
            viewingServers = false;
            if (pageView != null && pageView.m_HomePage != null)
                Show(pageView.m_HomePage);
        }

        /// <summary>
        /// Builds a page whose Back button returns to the game's home page. Entries beyond the
        /// seven slots are dropped. For example, 9 entries gives count = min(9, 7) = 7.
        /// </summary>
        private static StressLevelZero.UI.Radial.Page PageOf(params Entry[] entries)
        {
            var page = new StressLevelZero.UI.Radial.Page();
            page.items = new Il2CppSystem.Collections.Generic.List<StressLevelZero.UI.Radial.PageItem>();

            var slots = Slots();
            int count = Math.Min(entries.Length, slots.Length);
            for (int i = 0; i < count; i++)
            {
                var captured = entries[i].action;
                page.items.Add(new StressLevelZero.UI.Radial.PageItem(
                    Fit(entries[i].label, entries[i].wide),
                    slots[i],
                    (Il2CppSystem.Action)Once(captured)));
            }

            // Back is added last at SOUTH, the one direction Slots never hands out.
            page.items.Add(new StressLevelZero.UI.Radial.PageItem(
                "Back",
                StressLevelZero.UI.Radial.PageItem.Directions.SOUTH,
                (Il2CppSystem.Action)Once(new Action(ShowHome))));

            return page;
        }

        /// <summary>
        /// Same layout as PageOf, but Back runs the given action, which lets sub-pages go back to
        /// their parent screen.
        /// </summary>
        private static StressLevelZero.UI.Radial.Page PageBack(Action back, params Entry[] entries)
        {
            var page = new StressLevelZero.UI.Radial.Page();
            page.items = new Il2CppSystem.Collections.Generic.List<StressLevelZero.UI.Radial.PageItem>();

            var slots = Slots();
            int count = Math.Min(entries.Length, slots.Length);
            for (int i = 0; i < count; i++)
            {
                var captured = entries[i].action;
                page.items.Add(new StressLevelZero.UI.Radial.PageItem(
                    Fit(entries[i].label, entries[i].wide),
                    slots[i],
                    (Il2CppSystem.Action)Once(captured)));
            }

            page.items.Add(new StressLevelZero.UI.Radial.PageItem(
                "Back",
                StressLevelZero.UI.Radial.PageItem.Directions.SOUTH,
                (Il2CppSystem.Action)Once(back)));

            return page;
        }

        /// <summary>
        /// Top-level hub. Its seven entries fill every slot, and because it uses PageOf, Back here
        /// leaves the mod menu for the home page.
        /// </summary>
        private static void ShowHub()
        {
            viewingServers = false;
            Show(PageOf(
                new Entry("Lobby", new Action(ShowLobby)),
                new Entry("Server Browser", new Action(ShowServers)),
                new Entry("Players", new Action(ShowPlayers)),
                new Entry("Downloads", new Action(ShowDownloads)),
                new Entry("Voice", new Action(ShowVoice)),
                new Entry(VoiceManager.micEnabled ? "Mic On" : "Mic Off", new Action(delegate
                {
                    // Labels are fixed when the page is built, so the toggle rebuilds the hub to
                    // show the new Mic state.
                    VoiceManager.micEnabled = !VoiceManager.micEnabled;
                    ShowHub();
                })),
                new Entry("Settings", new Action(ShowSettings))));
        }

        private static void ShowLobby()
        {
            // Lobby actions. The page is shown without animation, and most actions rebuild it
            // afterwards so their results show.
            Show(PageBack(new Action(ShowHub),
                new Entry("Start Server", new Action(delegate
                {
                    Entanglement.Network.Server.StartServer();
                    ShowLobby();
                })),
                new Entry("Suicide", new Action(delegate
                {
                    // Suicide is allowed only while the player is in a Steam lobby.
                    if (!SteamIntegration.hasLobby)
                    {
                        GameNotify.Show("You need to be in a server to do that.", 3f);
                        return;
                    }
                    Managers.PlayerDeathManager.Suicide();
                })),
                new Entry("Stop Server", new Action(delegate
                {
                    // Stopping goes ahead when a local server instance exists or this player hosts
                    // the lobby. Otherwise the message depends on whether the player is in someone
                    // else's lobby or in none.
                    if (Entanglement.Network.Server.instance == null
                        && (!SteamIntegration.hasLobby || !SteamIntegration.isHost))
                    {
                        GameNotify.Show(SteamIntegration.hasLobby
                            ? "You're not the host. Use Disconnect."
                            : "No server running.", 3f);
                        ShowLobby();
                        return;
                    }
                    if (Entanglement.Network.Server.StopHosting())
                        GameNotify.Show("Server stopped.", 3f);
                    else
                        GameNotify.Show("Couldn't stop the server.", 3f);
                    ShowLobby();
                })),
                new Entry("Disconnect", new Action(delegate
                {
                    // The host is sent to Stop Server instead of disconnecting.
                    if (Node.isServer)
                    {
                        GameNotify.Show("You're the host. Use Stop Server.", 3f);
                        ShowLobby();
                        return;
                    }
                    // Only a client node is disconnected. If the player is in a lobby but the
                    // active node is not a client, nothing is sent and the page is just redrawn.
                    var client = Node.activeNode as Entanglement.Network.Client;
                    if (client != null)
                        client.DisconnectFromServer(true);
                    else if (!SteamIntegration.hasLobby)
                        GameNotify.Show("You're not in a server.", 3f);
                    ShowLobby();
                })),
                new Entry("Invite", new Action(InviteSteam)),
                new Entry("Lobby Options", new Action(ShowLobbyOptions))), false);
        }

        /// <summary>
        /// Needs an active lobby. It refreshes Steam and Discord presence, asks for the Discord
        /// invite dialog, queues the home page, and then opens the Steam overlay invite dialog for
        /// the lobby.
        /// </summary>
        private static void InviteSteam()
        {
            if (!SteamIntegration.hasLobby)
            {
                GameNotify.Show("Start or join a server first.", 3f);
                return;
            }

            SteamIntegration.UpdateActivity();
            DiscordInvite.Refresh();
            DiscordInvite.RequestInviteDialog();
            ShowHome();
            SteamFriends.ActivateGameOverlayInviteDialog(SteamIntegration.lobby);
        }

        /// <summary>
        /// Options for the hosted lobby. After each change the lobby config is pushed if a server
        /// instance exists, and the page is rebuilt.
        /// </summary>
        private static void ShowLobbyOptions()
        {
            Show(PageBack(new Action(ShowLobby),
                new Entry(PlayerSlotLabel(), new Action(delegate
                {
                    // Cycles the player cap from 1 to 16. For example, 16 becomes 17, which is
                    // over the limit, so it wraps to 1.
                    int players = Entanglement.Network.Server.maxPlayers + 1;
                    if (players > 16)
                        players = 1;
                    Entanglement.Network.Server.maxPlayers = (byte)players;
                    Entanglement.Network.Server.instance?.UpdateLobbyConfig();
                    ShowLobbyOptions();
                })),
                new Entry(Entanglement.Network.Server.isLocked ? "Locked" : "Open", new Action(delegate
                {
                    Entanglement.Network.Server.isLocked = !Entanglement.Network.Server.isLocked;
                    Entanglement.Network.Server.instance?.UpdateLobbyConfig();
                    ShowLobbyOptions();
                })),
                new Entry(Entanglement.Network.Server.visibility.ToString(), new Action(delegate
                {
                    // Steps the visibility through the underlying values 0, 1 and 2. For example,
                    // 2 becomes (2+1)%3 = 0.
                    byte next = (byte)Entanglement.Network.Server.visibility;
                    next = (byte)((next + 1) % 3);
                    Entanglement.Network.Server.visibility = (Entanglement.Network.ServerVisibility)next;
                    Entanglement.Network.Server.instance?.UpdateLobbyConfig();
                    ShowLobbyOptions();
                })),
                new Entry(SlowMoSync.Label(), new Action(delegate
                {
                    // Inside a lobby only the host may change this setting. With no lobby the
                    // change applies locally.
                    if (SteamIntegration.hasLobby && !SteamIntegration.isHost)
                    {
                        GameNotify.Show("Only the host can change slow-mo sync.", 3f);
                        ShowLobbyOptions();
                        return;
                    }
                    SlowMoSync.Cycle();
                    ShowLobbyOptions();
                })),
                new Entry(Entanglement.Network.Server.ClientTeleportAllowed
                    ? "Teleport: Everyone" : "Teleport: Host Only", new Action(delegate
                {
                    if (SteamIntegration.hasLobby && !SteamIntegration.isHost)
                    {
                        GameNotify.Show("Only the host can change who can teleport.", 3f);
                        ShowLobbyOptions();
                        return;
                    }
                    // Flips the flag that ClientTeleportAllowed reports when rebuilding the label
                    // and in ShowPlayer.
                    Entanglement.Network.Server.clientTeleport = !Entanglement.Network.Server.clientTeleport;
                    Entanglement.Network.Server.instance?.UpdateLobbyConfig();
                    ShowLobbyOptions();
                }))), false);
        }

        /// <summary>
        /// Lobby IDs in browser order, with the player's own lobby put first by IncludeLocalLobby.
        /// </summary>
        private static readonly List<CSteamID> servers = new List<CSteamID>();
        /// <summary>
        /// Steam call-result handle for lobby list queries. It is created once and reused for every
        /// search.
        /// </summary>
        private static CallResult<LobbyMatchList_t> lobbySearch;
        private static int searchGen;
        private static int searchWaiting;

        /// <summary>
        /// Opens the browser on its first page with an empty list and starts a new Steam lobby
        /// search. It shows a "Searching..." page right away, and OnLobbySearch redraws when
        /// results arrive.
        /// </summary>
        private static void ShowServers()
        {
            viewingServers = true;
            serverPage = 0;
            servers.Clear();
            searchGen++;
            searchWaiting = searchGen;
            if (lobbySearch == null)
                lobbySearch = CallResult<LobbyMatchList_t>.Create(new CallResult<LobbyMatchList_t>.APIDispatchDelegate(OnLobbySearch));
            // Steam applies list filters to the next RequestLobbyList call, so they are added
            // again before every request. The filters are: only lobbies tagged with this mod's
            // key, any distance, and at most 50 results.
            SteamMatchmaking.AddRequestLobbyListStringFilter("entanglement", "true", ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(50);
            lobbySearch.Set(SteamMatchmaking.RequestLobbyList(), null);
            ShowServerPage(true);
        }

        /// <summary>
        /// Rebuilds the list from the Steam result. On failure the list holds only the player's own
        /// lobby, if they have one. The page is redrawn without animation and only while the
        /// browser is still open.
        /// </summary>
        private static void OnLobbySearch(LobbyMatchList_t result, bool failed)
        {
            if (searchWaiting != searchGen)
                return;
            servers.Clear();
            if (!failed)
            {
                int count = (int)result.m_nLobbiesMatching;
                for (int i = 0; i < count; i++)
                    servers.Add(SteamMatchmaking.GetLobbyByIndex(i));
            }
            IncludeLocalLobby();
            if (viewingServers)
                ShowServerPage(false);
        }

        /// <summary>
        /// Puts the player's current lobby at index 0 unless the search already returned it, so it
        /// is never listed twice.
        /// </summary>
        private static void IncludeLocalLobby()
        {
            if (!SteamIntegration.hasLobby)
                return;
            var local = SteamIntegration.lobby;
            for (int i = 0; i < servers.Count; i++)
                if (servers[i] == local)
                    return;
            servers.Insert(0, local);
        }

        /// <summary>
        /// Lays out one page of the browser. Page arrows sit at SOUTHWEST and SOUTHEAST, up to five
        /// servers fill the other slots, and Back sits at SOUTH.
        /// </summary>
        private static void ShowServerPage(bool searching)
        {
            if (!viewingServers)
                return;

            // Ceiling of count / 5, with a minimum of 1. For example, 12 servers gives (12+4)/5 =
            // 3 pages.
            int pages = servers.Count == 0 ? 1 : (servers.Count + 5 - 1) / 5;

            // Clamps a page index that has gone out of range, for example after a refresh shrank
            // the list.
            if (serverPage >= pages)
                serverPage = 0;
            if (serverPage < 0)
                serverPage = 0;

            var page = new StressLevelZero.UI.Radial.Page();
            page.items = new Il2CppSystem.Collections.Generic.List<StressLevelZero.UI.Radial.PageItem>();
            page.items.Add(new StressLevelZero.UI.Radial.PageItem(PageArrow(-1, pages),
                StressLevelZero.UI.Radial.PageItem.Directions.SOUTHWEST,
                (Il2CppSystem.Action)Once(delegate { StepServerPage(-1); })));
            page.items.Add(new StressLevelZero.UI.Radial.PageItem(PageArrow(1, pages),
                StressLevelZero.UI.Radial.PageItem.Directions.SOUTHEAST,
                (Il2CppSystem.Action)Once(delegate { StepServerPage(1); })));

            // These five slots are the ones the arrows and Back leave free, which is why pages
            // hold five servers.
            var entrySlots = new StressLevelZero.UI.Radial.PageItem.Directions[]
            {
                StressLevelZero.UI.Radial.PageItem.Directions.NORTH,
                StressLevelZero.UI.Radial.PageItem.Directions.NORTHEAST,
                StressLevelZero.UI.Radial.PageItem.Directions.EAST,
                StressLevelZero.UI.Radial.PageItem.Directions.WEST,
                StressLevelZero.UI.Radial.PageItem.Directions.NORTHWEST,
            };

            // The first draw after ShowServers says "Searching...". A finished search with no
            // results says "No servers". Both placeholders do nothing when clicked.
            if (searching && servers.Count == 0)
            {
                page.items.Add(new StressLevelZero.UI.Radial.PageItem("Searching...", entrySlots[0],
                    (Il2CppSystem.Action)Once(delegate { })));
            }
            else if (servers.Count == 0)
            {
                page.items.Add(new StressLevelZero.UI.Radial.PageItem("No servers", entrySlots[0],
                    (Il2CppSystem.Action)Once(delegate { })));
            }
            else
            {
                int start = serverPage * 5;
                // Shows servers[start .. start+4]. With 12 servers, page 2 starts at index 10 and
                // shows two entries.
                for (int s = 0, i = start; i < servers.Count && s < entrySlots.Length; s++, i++)
                {
                    // Declared inside the loop, so each button's closure joins its own lobby.
                    CSteamID id = servers[i];
                    page.items.Add(new StressLevelZero.UI.Radial.PageItem(Fit(ServerLabel(id)),
                        entrySlots[s], (Il2CppSystem.Action)Once(delegate { Join(id); })));
                }
            }

            // Back from the browser goes to the mod hub, not to the game's home page.
            page.items.Add(new StressLevelZero.UI.Radial.PageItem("Back",
                StressLevelZero.UI.Radial.PageItem.Directions.SOUTH,
                (Il2CppSystem.Action)Once(new Action(ShowHub))));

            Show(page, false);
        }

        /// <summary>
        /// Arrow labels carry the page position only when there is more than one page. For example,
        /// on page 2 of 3 the arrows read "&lt; 2" and "2/3 &gt;".
        /// </summary>
        private static string PageArrow(int dir, int pages)
        {
            if (pages <= 1)
                return dir < 0 ? "<" : ">";
            return dir < 0 ? ("< " + (serverPage + 1).ToString()) : ((serverPage + 1).ToString() + "/" + pages.ToString() + " >");
        }

        private static int ServerPageCount()
        {
            if (servers.Count == 0)
                return 1;
            return (servers.Count + 5 - 1) / 5;
        }

        /// <summary>
        /// Moves one page and wraps at both ends. Going back from page 0 of 3 gives ((0-1)%3+3)%3 =
        /// 2. With a single page it only shows a notice.
        /// </summary>
        private static void StepServerPage(int dir)
        {
            int pages = ServerPageCount();
            if (pages <= 1)
            {
                GameNotify.Show("No more pages.", 2f);
                return;
            }
            serverPage = ((serverPage + dir) % pages + pages) % pages;
            ShowServerPage(false);
        }

        /// <summary>
        /// Leaves the browser and queues the home page before any checks, so the menu closes back
        /// to home whatever the outcome.
        /// </summary>
        private static void Join(CSteamID lobbyId)
        {
            viewingServers = false;
            ShowHome();

            // A Nil ID is refused with a message and nothing is joined.
            if (lobbyId == CSteamID.Nil)
            {
                GameNotify.Show("That Server no longer exists.", 3f);
                return;
            }
            // Joining while already in a lobby is refused, with a separate message when it is the
            // same lobby.
            if (SteamIntegration.hasLobby)
            {
                if (SteamIntegration.lobby == lobbyId)
                    GameNotify.Show("You're already in this server.", 3f);
                else
                    GameNotify.Show("Leave your server before joining another.", 3f);
                return;
            }

            // Reads the host name from the lobby's "host_name" data, falling back to a plain
            // "Joining..." when it is empty. The join is then handed to the client instance, if
            // one exists.
            string name = SteamMatchmaking.GetLobbyData(lobbyId, "host_name");
            GameNotify.Show(string.IsNullOrEmpty(name) ? "Joining..." : ("Joining " + name + "..."), 3f);
            Entanglement.Network.Client.instance?.JoinLobby(lobbyId);
        }

        /// <summary>
        /// Browser label in the form "name players/max", for example "Host 3/8". It uses "Unknown"
        /// when the name is empty.
        /// </summary>
        private static string ServerLabel(CSteamID lobbyId)
        {
            string name = SteamMatchmaking.GetLobbyData(lobbyId, "host_name");
            if (string.IsNullOrEmpty(name))
                name = "Unknown";

            int players, maxPlayers, open;
            SteamIntegration.LobbyOccupancy(lobbyId, out players, out maxPlayers, out open);

            // A lobby whose "locked" data is "1" shows "locked" instead of counts.
            if (SteamMatchmaking.GetLobbyData(lobbyId, "locked") == "1")
                return name + " locked";

            // Occupancy counts are left out when the max is not positive.
            if (maxPlayers <= 0)
                return name;
            return name + " " + players.ToString() + "/" + maxPlayers.ToString();
        }

        /// <summary>
        /// Label for the player-cap button. Outside a lobby it shows the configured cap. Inside one
        /// it shows the member count and then Locked (only checked for the host), Full, or the
        /// number of open slots.
        /// </summary>
        private static string PlayerSlotLabel()
        {
            if (!SteamIntegration.hasLobby)
                return $"Players {Entanglement.Network.Server.maxPlayers}";

            int players, open, max;
            SteamIntegration.LobbyOccupancy(SteamIntegration.lobby, out players, out max, out open);

            if (SteamIntegration.isHost && Entanglement.Network.Server.isLocked)
                return $"Players {players} (Locked)";
            if (open <= 0)
                return $"Players {players} (Full)";
            return $"Players {players} ({open} open)";
        }

        /// <summary>
        /// Opens the player list from its first page.
        /// </summary>
        private static void ShowPlayers()
        {
            playerPage = 0;
            ShowPlayerPage();
        }

        /// <summary>
        /// Pages lobby members through ShowWheelPage. Members leaves out the local user, so an
        /// empty list reads "Just you".
        /// </summary>
        private static void ShowPlayerPage()
        {
            ShowWheelPage(Members().ConvertAll(id =>
            {
                string name = SteamIntegration.GetUserName(id);
                // Each entry captures its ID and the name read when the list was built.
                return new Entry(name, new Action(() => ShowPlayer(id, name)));
            }), playerPage, page =>
            {
                playerPage = page;
                ShowPlayerPage();
            }, ShowHub, "Just you");
        }

        /// <summary>
        /// Per-player actions. Steam Profile and Mute are always present, Kick and Ban only for the
        /// host, and Teleport To for the host or when client teleport is allowed. That makes at
        /// most five entries, well within the seven slots.
        /// </summary>
        private static void ShowPlayer(long userId, string name)
        {
            var entries = new List<Entry>
            {
                new Entry("Steam Profile", new Action(delegate
                {
                    SteamFriends.ActivateGameOverlayToUser("steamid", new CSteamID((ulong)userId));
                })),
            };

            if (SteamIntegration.isHost)
            {
                entries.Add(new Entry("Kick", new Action(delegate
                {
                    Entanglement.Network.Server.instance?.KickUser(userId, name, DisconnectReason.Kicked);
                    ShowPlayers();
                })));
                entries.Add(new Entry("Ban", new Action(delegate
                {
                    // Adds the user to the ban list before kicking them with the Banned reason.
                    BanList.BanUser(userId, name);
                    Entanglement.Network.Server.instance?.KickUser(userId, name, DisconnectReason.Banned);
                    ShowPlayers();
                })));
            }
            if (SteamIntegration.isHost || Entanglement.Network.Server.ClientTeleportAllowed)
            {
                entries.Add(new Entry("Teleport To", new Action(delegate
                {
                    // TeleportTo returns null on success. Any other value is a reason string that
                    // gets shown to the player.
                    string reason = Entanglement.Network.Server.TeleportTo(userId);
                    if (reason != null)
                        GameNotify.Show(reason, 3f);
                })));
            }

            // The mute state is captured when the page is built. The button sets the opposite
            // state and rebuilds this page to refresh its label.
            bool muted = VoiceManager.IsMuted(userId);
            entries.Add(new Entry(muted ? "Unmute" : "Mute", new Action(delegate
            {
                VoiceManager.SetMuted(userId, !muted);
                ShowPlayer(userId, name);
            })));

            Show(PageBack(new Action(ShowPlayers), entries.ToArray()), false);
        }

        /// <summary>
        /// Steam IDs of the current lobby's members without the local user, cast to long to match
        /// SteamIntegration.currentUserId. With no lobby the list is empty.
        /// </summary>
        private static List<long> Members()
        {
            var ids = new List<long>();
            if (!SteamIntegration.hasLobby)
                return ids;
            int total = SteamMatchmaking.GetNumLobbyMembers(SteamIntegration.lobby);
            for (int i = 0; i < total; i++)
            {
                long id = (long)SteamMatchmaking.GetLobbyMemberByIndex(SteamIntegration.lobby, i).m_SteamID;
                if (id == SteamIntegration.currentUserId)
                    continue;
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Current page of the download list.
        /// </summary>
        private static int downloadPage;

        /// <summary>
        /// Request to show downloads that is still waiting. It stays set until OnMenuOpened finds
        /// nothing pending or manages to show the page.
        /// </summary>
        private static bool downloadsWanted;

        /// <summary>
        /// Tries to show downloads right away. If the UI panel isn't bound yet, the flag stays set
        /// and the next OnMenuOpened tries again.
        /// </summary>
        public static void ForceOpenDownloads()
        {
            downloadPage = 0;
            downloadsWanted = true;
            if (!Bind())
                return;
            ShowDownloadPage();
        }

        /// <summary>
        /// Handles a deferred downloads request. The request is dropped when nothing is pending. It
        /// is kept when binding fails, so a later menu open can try again.
        /// </summary>
        public static void OnMenuOpened()
        {
            if (!downloadsWanted)
                return;
            if (!FileTransferManager.HasPendingConsent && !Thunderstore.HasPending)
            {
                downloadsWanted = false;
                return;
            }
            if (!Bind())
                return;
            downloadsWanted = false;
            downloadPage = 0;
            ShowDownloadPage();
        }

        private static void ShowDownloads()
        {
            downloadPage = 0;
            ShowDownloadPage();
        }

        /// <summary>
        /// Builds the download list in this order: an optional Accept All, then Thunderstore
        /// offers, then file transfers waiting for consent. The list is paged like the others.
        /// </summary>
        private static void ShowDownloadPage()
        {
            // This local shadows the static pending page field within this method, so here
            // "pending" means the transfer list.
            var pending = FileTransferManager.GetPendingConsentTransfers();
            var offers = Thunderstore.GetPending();

            var items = new List<Entry>();

            // Accept All appears only when there is something to accept. It accepts both kinds of
            // download and then reopens the list at its first page.
            if (pending.Count > 0 || offers.Count > 0)
            {
                items.Add(new Entry("Accept All", new Action(delegate
                {
                    FileTransferManager.AcceptAllPending();
                    Thunderstore.AcceptAllPending();
                    GameNotify.Show("Accepted pending downloads.", 3f);
                    ShowDownloads();
                })));
            }

            for (int i = 0; i < offers.Count; i++)
            {
                var offer = offers[i];
                // Copied into locals inside the loop so each button closure keeps its own offer
                // key and label.
                string key = offer.key;
                string label = offer.label;

                items.Add(new Entry(label, new Action(delegate
                {
                    ShowStoreDownload(key, label);
                })));
            }

            for (int i = 0; i < pending.Count; i++)
            {
                var transfer = pending[i];
                // The label shows only the file name. The whole transfer is captured for the
                // detail page.
                string file = Path.GetFileName(transfer.fileName);
                items.Add(new Entry(file, new Action(delegate
                {
                    ShowDownload(transfer);
                })));
            }

            ShowWheelPage(items, downloadPage, page =>
            {
                downloadPage = page;
                ShowDownloadPage();
            }, ShowHub, "No downloads");
        }

        private static void ShowStoreDownload(string key, string label)
        {
            Show(PageBack(new Action(ShowDownloads),
                new Entry("Accept Thunderstore", new Action(delegate
                {
                    Thunderstore.AcceptPending(key);
                    GameNotify.Show("Accepted " + label, 3f);
                    ShowDownloads();
                })),
                new Entry("Decline", new Action(delegate
                {
                    Thunderstore.DeclinePending(key);
                    GameNotify.Show("Declined " + label, 3f);
                    ShowDownloads();
                }))), false);
        }

        /// <summary>
        /// Accept or decline page for one file transfer. The size is shown in MiB. For example,
        /// 5,242,880 bytes reads "Accept 5.0 MB".
        /// </summary>
        private static void ShowDownload(FileTransfer transfer)
        {
            string name = Path.GetFileName(transfer.fileName);
            float mb = transfer.totalBytes / 1048576f;

            // The actions capture only the transfer's id and peer, which are what accept and deny
            // take.
            ushort id = transfer.id;
            long peer = transfer.peer;

            Show(PageBack(new Action(ShowDownloads),
                new Entry($"Accept {mb:F1} MB", new Action(delegate
                {
                    FileTransferManager.AcceptPending(peer, id);
                    GameNotify.Show("Accepted " + name, 3f);
                    ShowDownloads();
                })),
                new Entry("Decline", new Action(delegate
                {
                    FileTransferManager.DenyPending(peer, id);
                    GameNotify.Show("Declined " + name, 3f);
                    ShowDownloads();
                }))), false);
        }

        /// <summary>
        /// Shared pager. It shows up to five items plus Prev and Next when there is more than one
        /// page, so a page uses all seven slots. Back runs the given action.
        /// </summary>
        private static void ShowWheelPage(List<Entry> items, int page, Action<int> setPage, Action back, string emptyLabel)
        {
            // Ceiling of count / 5, at least 1. For example, 11 items gives 3 pages, and page 2
            // shows only item 10.
            int pages = Math.Max(1, (Math.Max(items.Count, 1) + 5 - 1) / 5);
            // An out-of-range page, for example after items were removed, falls back to page 0.
            if (page >= pages)
                page = 0;

            var entries = new List<Entry>();
            // An empty list shows a single label that does nothing when clicked.
            if (items.Count == 0)
                entries.Add(new Entry(emptyLabel, new Action(delegate { })));
            else
                for (int i = page * 5; i < items.Count && entries.Count < 5; i++)
                    entries.Add(items[i]);

            if (pages > 1)
            {
                // Unlike the server browser, Prev and Next stop at the ends: at the first or last
                // page the button does nothing.
                int prev = page;
                int next = page;

                entries.Add(new Entry("Prev", new Action(delegate
                {
                    if (prev > 0)
                        setPage(prev - 1);
                })));
                entries.Add(new Entry("Next", new Action(delegate
                {
                    if (next < pages - 1)
                        setPage(next + 1);
                })));
            }

            // setPage is expected to store the new page and call the caller's Show method again,
            // which rebuilds the list from its source.
            Show(PageBack(back, entries.ToArray()), false);
        }

        /// <summary>
        /// Page indexes kept across rebuilds. ShowPlayers and ShowServers reset them to 0.
        /// </summary>
        private static int playerPage;
        private static int serverPage;

        /// <summary>
        /// Settings page. The network entry is wide so the rates fit, and clicking it rebuilds the
        /// page to refresh the numbers.
        /// </summary>
        private static void ShowSettings()
        {
            Show(PageBack(new Action(ShowHub),
                new Entry(Entanglement.Network.Client.nameTagsVisible ? "Names On" : "Names Off", new Action(delegate
                {
                    Entanglement.Network.Client.nameTagsVisible = !Entanglement.Network.Client.nameTagsVisible;
                    ShowSettings();
                })),
                new Entry("File Sync", new Action(ShowSync)),
                new Entry("Banned", new Action(delegate { bannedPage = 0; ShowBanned(); })),
                new Entry($"Net {NetStats.downKBps:F0}KB/s down, {NetStats.upKBps:F0}KB/s up", new Action(ShowSettings), true),
                new Entry("Debug", new Action(ShowDebug))), false);
        }

        /// <summary>
        /// Current page of the ban list. The Banned button resets it to 0 before opening the list.
        /// </summary>
        private static int bannedPage;

        /// <summary>
        /// Builds one Unban entry per ban. Each unban rebuilds the list, and Back returns to
        /// Settings.
        /// </summary>
        private static void ShowBanned()
        {
            var items = new List<Entry>();
            foreach (var ban in BanList.bannedUsers)
            {
                long id = ban.Item1;
                string name = ban.Item2;
                // The id and name come from loop locals, so each closure unbans its own user.
                items.Add(new Entry("Unban " + name, new Action(delegate
                {
                    BanList.UnbanUser(id, name);
                    GameNotify.Show("Unbanned " + name + ".", 3f);
                    ShowBanned();
                })));
            }
            ShowWheelPage(items, bannedPage, page => { bannedPage = page; ShowBanned(); }, ShowSettings, "Nobody banned");
        }

        /// <summary>
        /// Debug tools. Toggles rebuild the page so their labels update.
        /// </summary>
        private static void ShowDebug()
        {
            Show(PageBack(new Action(ShowSettings),
                new Entry(DebugLog.On ? "Debug Log On" : "Debug Log", new Action(delegate
                {
                    DebugLog.Toggle();
                    GameNotify.Show(DebugLog.On
                        ? "Debug log on. Details go to MelonLoader/Latest.log."
                        : "Debug log off.", 4f);
                    ShowDebug();
                })),
                new Entry(PlayerRepresentation.RepresentationTestActive ? "Rep Test On" : "Representation Test", new Action(delegate
                {
                    if (PlayerRepresentation.RepresentationTestActive)
                        PlayerRepresentation.StopRepresentationTest();
                    else
                        PlayerRepresentation.StartRepresentationTest();
                    ShowDebug();
                })),
                new Entry(PlayerRepresentation.debugFrozen ? "Dummy Frozen" : "Freeze Dummy", new Action(delegate
                {
                    // Freezing needs the representation test running. If it isn't, only a notice
                    // is shown and the page is not rebuilt.
                    if (!PlayerRepresentation.RepresentationTestActive)
                    {
                        GameNotify.Show("Turn on the Representation Test first.", 3f);
                        return;
                    }
                    PlayerRepresentation.debugFrozen = !PlayerRepresentation.debugFrozen;
                    ShowDebug();
                })),
                new Entry("NPCs At Dummy", new Action(delegate
                {
                    GameNotify.Show(SoloDebug.SendNpcs(), 3f);
                })),
                new Entry("Sync Tests", new Action(ShowSyncTests)),
                new Entry("Install Custom Content Dependencies", new Action(delegate
                {
                    // Starts the dependency install and then closes the game's popup view if one
                    // exists.
                    Thunderstore.InstallCustomContentDependencies();
                    var view = SLZPopUp.instance;
                    if (view != null)
                        view.Deactivate();
                }), true)), false);
        }

        /// <summary>
        /// Seven tests fill every slot. Each test returns a message that is shown for a few
        /// seconds, and More Tests holds the ones that don't fit.
        /// </summary>
        private static void ShowSyncTests()
        {
            Show(PageBack(new Action(ShowDebug),
                new Entry("Follow Test", new Action(delegate { GameNotify.Show(SoloDebug.StartFollowTest(), 4f); })),
                new Entry("NPC Follow Test", new Action(delegate { GameNotify.Show(SoloDebug.StartNpcFollowTest(), 4f); })),
                new Entry("Freeze Test", new Action(delegate { GameNotify.Show(SoloDebug.StartFreezeTest(), 4f); })),
                new Entry("Hit Check", new Action(delegate { GameNotify.Show(SoloDebug.HitCheck(), 5f); })),
                new Entry("Turrets And Claw", new Action(delegate { GameNotify.Show(SoloDebug.TurretAndClaw(), 6f); })),
                new Entry("Thunderstore Check", new Action(delegate { GameNotify.Show(SoloDebug.ThunderstoreCheck(), 6f); })),
                new Entry("More Tests", new Action(ShowMoreTests))), false);
        }

        private static void ShowMoreTests()
        {
            Show(PageBack(new Action(ShowSyncTests),
                new Entry("Fizzle Nearest Corpse", new Action(delegate { GameNotify.Show(SoloDebug.FizzleNearest(), 3f); })),
                new Entry("Restart Nearest NPC", new Action(delegate { GameNotify.Show(SoloDebug.RestartNearestNpc(), 3f); }))), false);
        }

        /// <summary>
        /// Voice page. Mode, range and volume call ApplySettings after each change, while the mic
        /// toggle only flips the flag.
        /// </summary>
        private static void ShowVoice()
        {
            Show(PageBack(new Action(ShowHub),
                new Entry(VoiceManager.micEnabled ? "Mic On" : "Mic Off", new Action(delegate
                {
                    VoiceManager.micEnabled = !VoiceManager.micEnabled;
                    ShowVoice();
                })),
                new Entry(VoiceManager.mode == VoiceMode.Global ? "Global" : "Proximity", new Action(delegate
                {
                    VoiceManager.mode = VoiceManager.mode == VoiceMode.Global ? VoiceMode.Proximity : VoiceMode.Global;
                    VoiceManager.ApplySettings();
                    ShowVoice();
                })),
                new Entry($"Range {VoiceManager.proximityRange}m", new Action(delegate
                {
                    // Range grows in 5 m steps and wraps above 60. For example, 60 becomes 65,
                    // which wraps to 10.
                    VoiceManager.proximityRange += 5;
                    if (VoiceManager.proximityRange > 60)
                        VoiceManager.proximityRange = 10;
                    VoiceManager.ApplySettings();
                    ShowVoice();
                })),
                new Entry($"Vol {VoiceManager.outputVolume}%", new Action(delegate
                {
                    // Volume grows in 10% steps and wraps above 200. For example, 200 becomes 210,
                    // which wraps to 0.
                    VoiceManager.outputVolume += 10;
                    if (VoiceManager.outputVolume > 200)
                        VoiceManager.outputVolume = 0;
                    VoiceManager.ApplySettings();
                    ShowVoice();
                })),
                new Entry("Mic Help", new Action(delegate
                {
                    GameNotify.Show("Voice Chat uses Steam Mic. Change in Steam Settings under Voice > Voice Input Device", 8f);
                }))), false);
        }

        /// <summary>
        /// File-sync preferences. Each button flips or steps a preference and rebuilds the page.
        /// </summary>
        private static void ShowSync()
        {
            Show(PageBack(new Action(ShowSettings),
                new Entry(SyncPrefs.itemSyncEnabled.Value ? "Items On" : "Items Off", new Action(delegate
                {
                    SyncPrefs.itemSyncEnabled.Value = !SyncPrefs.itemSyncEnabled.Value;
                    ShowSync();
                })),
                new Entry(SyncPrefs.playermodelSyncEnabled.Value ? "Models On" : "Models Off", new Action(delegate
                {
                    SyncPrefs.playermodelSyncEnabled.Value = !SyncPrefs.playermodelSyncEnabled.Value;
                    ShowSync();
                })),
                new Entry(SyncPrefs.mapSyncEnabled.Value ? "Maps On" : "Maps Off", new Action(delegate
                {
                    SyncPrefs.mapSyncEnabled.Value = !SyncPrefs.mapSyncEnabled.Value;
                    ShowSync();
                })),
                new Entry(SyncPrefs.requireDownloadConsent.Value ? "Ask First" : "Auto Download", new Action(delegate
                {
                    SyncPrefs.requireDownloadConsent.Value = !SyncPrefs.requireDownloadConsent.Value;
                    ShowSync();
                })),
                new Entry($"Max {SyncPrefs.maxSyncSizeKB.Value / 1024}MB", new Action(delegate
                {
                    // The size limit is stored in KB and handled in whole MB, so integer division
                    // drops any remainder. For example, 200 MB becomes 210, which wraps to 10 and
                    // is stored as 10240 KB.
                    int mb = SyncPrefs.maxSyncSizeKB.Value / 1024 + 10;
                    if (mb > 200)
                        mb = 10;
                    SyncPrefs.maxSyncSizeKB.Value = mb * 1024;
                    ShowSync();
                }))), false);
        }

        /// <summary>
        /// Makes a label fit on a wheel button. Null or empty becomes a single space. Newlines
        /// become spaces and the result is trimmed. Text over the limit keeps max-1 characters plus
        /// "...", so a 25-character normal label becomes 17 characters plus "...".
        /// </summary>
        private static string Fit(string text, bool wide = false)
        {
            if (string.IsNullOrEmpty(text))
                return " ";
            text = text.Replace("\n", " ").Trim();
            int max = wide ? 40 : 18;
            if (text.Length > max)
                return text.Substring(0, max - 1) + "...";
            return text;
        }
    }
}
