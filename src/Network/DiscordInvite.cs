/*
 * Keeps Discord rich presence in step with the game over Discord's local IPC named pipe, and turns
 * Discord join events into Steam lobby joins. Main-thread calls such as SetSolo, SetLobby, Refresh
 * and RequestInviteDialog only change state under gate or set flags. A background thread started
 * by Start connects, handshakes, subscribes to join events and loops in Pump, where it sends
 * SET_ACTIVITY frames and handles events. That thread queues notes, toasts and lobby ids, and
 * DrainJoins must run on the Unity main thread to show them and join. The file also holds the
 * end-of-file-transfer message, a 16-bit id plus a 64-bit hash.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Entanglement.UI;
using Microsoft.Win32;
using MelonLoader;
using Steamworks;
using UnityEngine;

namespace Entanglement.Network
{
    public static class DiscordInvite
    {
        /// <summary>
        /// Idle refresh period in milliseconds. Outside a lobby, and with no rival app running,
        /// TrySend marks the state dirty again once this much time has passed since the last send.
        /// </summary>
        const int RefreshMs = 20000;
        /// <summary>
        /// Serves as the refresh period while in a lobby or while a rival runs. It is also the
        /// retry sleep when Discord is absent or rejects the handshake, and it is tripled as the
        /// back-off after a Discord error.
        /// </summary>
        const int ContestedRefreshMs = 5000;
        /// <summary>
        /// Process names, without extension, that CheckRivals looks up; the first one found becomes
        /// rival.
        /// </summary>
        static string[] rivals = { "Medal" };
        const int RivalCheckMs = 30000;

        /// <summary>
        /// TickCount at which the next rival scan is due; 0 makes the first Pump iteration scan at
        /// once.
        /// </summary>
        static int nextRivalCheck;
        /// <summary>
        /// Volatile because the pipe thread writes it and RivalApp may read it from any thread.
        /// </summary>
        static volatile string rival;
        /// <summary>
        /// Never reset, so the in-lobby rival warning appears at most once per game session.
        /// </summary>
        static bool toldRival;

        /// <summary>
        /// The pipe thread fills these queues, and only DrainJoins empties them on the main thread:
        /// debug notes, warnings, and toasts shown for 10 seconds.
        /// </summary>
        static readonly ConcurrentQueue<string> notes = new ConcurrentQueue<string>();
        static readonly ConcurrentQueue<string> warnings = new ConcurrentQueue<string>();
        static readonly ConcurrentQueue<string> longToasts = new ConcurrentQueue<string>();

        const string LogoAsset = "logo";

        // Fallback when Discord rejects the portal asset named "logo"; the text status stays either way.
        const string LogoUrl = "https://files.catbox.moe/k3o085.png";
        /// <summary>
        /// 0 sends the portal asset, 1 sends LogoUrl and 2 sends no assets; only the ERROR branch
        /// of Handle raises it.
        /// </summary>
        static int logoMode;

        /// <summary>
        /// Opcode values carried in the first int32 of each IPC frame.
        /// </summary>
        const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

        /// <summary>
        /// Toasts shown for 4 seconds by DrainJoins.
        /// </summary>
        static readonly ConcurrentQueue<string> toasts = new ConcurrentQueue<string>();
        static MelonPreferences_Category discordPrefs = MelonPreferences.CreateCategory("EntanglementDiscord");
        /// <summary>
        /// Read only in Start, which trims it and turns presence off when the value is short or
        /// still the default text.
        /// </summary>
        static MelonPreferences_Entry<string> applicationId = discordPrefs.CreateEntry<string>("applicationId", "YOUR_DISCORD_APPLICATION_ID",
            description: "Discord Application ID for Entanglement Redux presence. Not a bot token. Leave empty to disable.");
        /// <summary>
        /// Lobby ids parsed from ACTIVITY_JOIN secrets, waiting for DrainJoins to join them on the
        /// main thread.
        /// </summary>
        static readonly ConcurrentQueue<ulong> joins = new ConcurrentQueue<ulong>();
        /// <summary>
        /// When false, BuildActivity never marks a lobby as joinable, so no join secret is sent.
        /// </summary>
        static volatile bool allowJoin = true;

        /// <summary>
        /// gate guards the presence state that the main thread writes and BuildActivity reads.
        /// pipeLock guards only the pipe field and every read or write on it.
        /// </summary>
        static readonly object gate = new object();
        static readonly object pipeLock = new object();
        static Thread thread;
        static NamedPipeClientStream pipe;
        /// <summary>
        /// running ends every loop and sleep. sending lets TrySend and TryInviteDialog act.
        /// connected becomes true only after the handshake and both subscriptions succeed.
        /// </summary>
        static volatile bool running, sending, connected;
        static bool inLobby;
        static ulong lobbyId;
        static int current = 1, limit = 1;
        static bool locked;
        static ServerVisibility visibility = ServerVisibility.Private;
        static string scene = "";
        static string statusLine = "Playing Entanglement Redux";
        static long startedAt;
        /// <summary>
        /// Counts state changes; TrySend clears dirty only if no change arrived while its frame was
        /// being written.
        /// </summary>
        static int revision;
        static bool dirty = true;
        /// <summary>
        /// Incremented for each SET_ACTIVITY, so every activity request carries a distinct nonce.
        /// </summary>
        static int nonce;
        /// <summary>
        /// TickCount of the last successful send. A value of 0 means nothing has been sent yet or a
        /// resend was forced, and it bypasses both the refresh check and the sendDelay check.
        /// </summary>
        static int lastSent;
        /// <summary>
        /// Minimum gap in milliseconds between sends. It is reset to 4000 after each send, set to 0
        /// on connect and on logo or party retries, and set to 15000 after other errors.
        /// </summary>
        static int sendDelay = 4000;
        static string lastError;
        static string clientId = "";
        /// <summary>
        /// The client id that last failed the handshake, so the rejection note is queued once per
        /// id rather than on every retry.
        /// </summary>
        static string failedClient;
        static bool loggedMissing, loggedReady;
        /// <summary>
        /// 0 sends the party privacy field; 1 omits it after Discord rejects a party-related field;
        /// SetLobby resets it to 0.
        /// </summary>
        static int activityMode;

        public static bool Connected { get { return connected; } }
        public static void Refresh()
        {
            // Clearing lastSent as well as setting dirty lets the next Pump iteration send at once
            // instead of waiting out sendDelay.
            lock (gate)
            {
                dirty = true;
                lastSent = 0;
            }
        }

        static volatile bool inviteRequested;

        // Opens Discord's invite dialog from the sender loop (the only thing that owns the pipe)
        public static void RequestInviteDialog()
        {
            // A request made before the handshake is dropped, not queued, and Run clears the flag
            // whenever the pipe closes.
            if (!connected) return;
            inviteRequested = true;
        }

        public static string StatusLine { get { lock (gate) { return statusLine; } } }

        public static void Start()
        {
            // Repeated calls start only one thread; after Stop clears thread, Start reads the
            // preference again.
            if (thread != null)
            {
                return;
            }
            // A missing value counts as empty; anything shorter than 8 characters, and the default
            // text, leave presence off.
            clientId = (applicationId.Value ?? "").Trim();
            MelonPreferences.Save(); // materialise the default on first installs
            // For example, a 7-character id such as "1234567" leaves presence off without
            // registering the join protocol or starting the thread.
            if (clientId.Length < 8 || clientId == applicationId.DefaultValue)
            {
                Note("Discord presence is off. Set EntanglementDiscord.applicationId in UserData/MelonPreferences.cfg.");
                return;
            }
            // The URL protocol is registered before the thread starts, so Discord can launch the
            // game for a join even before the first presence is sent.
            RegisterSteamJoin(clientId);
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "Entanglement Discord Invite" };
            thread.Start();
        }

        public static void Stop()
        {
            // Clearing running first makes Sleep, Fill and Pump exit. Disposing the pipe under
            // pipeLock makes any later WriteFrame throw and any Fill return Closed.
            running = false;
            sending = false;
            connected = false;
            lock (pipeLock)
            {
                try { pipe?.Dispose(); } catch { }
                pipe = null;
            }
            // Waits at most one second for the pipe thread; thread is cleared either way so Start
            // can run again.
            try { thread?.Join(1000); } catch { }
            thread = null;
        }

        public static void SetSolo(string level)
        {
            // For example, "undefined" becomes "" and gives the status line "Playing Entanglement
            // Redux".
            level = CleanScene(level);
            lock (gate)
            {
                // Repeating the same solo scene is ignored, but the revision > 0 check makes the
                // very first call always record state. Unlike SetLobby, lastSent is kept here, so
                // leaving a lobby waits out sendDelay before it is sent.
                if (!inLobby && scene == level && revision > 0)
                {
                    return;
                }
                inLobby = false;
                lobbyId = 0;
                scene = level;
                statusLine = PlayingLine(level, false, 0, 0);
                revision++;
                dirty = true;
            }
        }

        public static void SetLobby(ulong id, int members, int capacity, bool isLocked,
            string level, ServerVisibility vis)
        {
            // Clamps the counts so the fraction stays sensible: 0 members of 0 becomes 1/1, and 5
            // members in a capacity of 4 becomes 5/5.
            if (capacity < 1) capacity = 1;
            if (members < 1) members = 1;
            if (capacity < members) capacity = members;
            level = CleanScene(level);
            // This only chooses whether the status line shows the player fraction; BuildActivity
            // decides party joinability by its own rule.
            bool joinable = !isLocked && vis != ServerVisibility.Private;
            lock (gate)
            {
                // An identical lobby state returns without a revision bump, so frequent calls with
                // unchanged data cause no extra sends.
                if (inLobby && lobbyId == id && current == members && limit == capacity
                    && locked == isLocked && visibility == vis && scene == level)
                {
                    return;
                }
                // The start time resets only when the lobby id changes, so Discord's elapsed timer
                // survives member and scene changes.
                if (lobbyId != id)
                {
                    startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                inLobby = true;
                lobbyId = id;
                current = members;
                limit = capacity;
                locked = isLocked;
                visibility = vis;
                scene = level;
                statusLine = PlayingLine(level, joinable, members, capacity);
                // Each new lobby state retries the party privacy field even if Discord rejected it
                // earlier.
                activityMode = 0;
                revision++;
                dirty = true;
                // Clearing lastSent makes lobby changes skip the sendDelay wait and go out on the
                // next Pump iteration.
                lastSent = 0;
            }
        }

        // Drain background joins on the Unity main thread
        public static void DrainJoins()
        {
            string note;
            // Notes, warnings and toasts are drained before joins, so messages queued together
            // with a join show first.
            while (notes.TryDequeue(out note))
            {
                if (!string.IsNullOrEmpty(note)) EntangleLogger.Debug(note, ConsoleColor.White);
            }
            string notice;
            while (warnings.TryDequeue(out notice))
            {
                if (!string.IsNullOrEmpty(notice)) EntangleLogger.Warn(notice);
            }
            string toast;
            while (toasts.TryDequeue(out toast))
            {
                if (!string.IsNullOrEmpty(toast)) UI.GameNotify.Show(toast, 4f);
            }
            string longToast;
            while (longToasts.TryDequeue(out longToast))
            {
                if (!string.IsNullOrEmpty(longToast)) UI.GameNotify.Show(longToast, 10f);
            }
            ulong id;
            while (joins.TryDequeue(out id))
            {
                if (id != 0) TryJoinLobby(id);
            }
            // Retry a join that is still pending
            if (pendingJoinLobby != 0)
            {
                TryJoinLobby(pendingJoinLobby);
            }
        }

        // Join a lobby from a Discord join, on the main thread
        static ulong pendingJoinLobby;
        /// <summary>
        /// Time.unscaledTime before which a pending join must wait; 0 means no wait is set.
        /// </summary>
        static float pendingJoinAt;
        const float LeaveSettleSeconds = 1.5f;

        static void TryJoinLobby(ulong id)
        {
            if (id == 0)
            {
                return;
            }
            // Without a client the id is only stored, and the next DrainJoins call retries it.
            if (Client.instance == null)
            {
                pendingJoinLobby = id;
                return;
            }
            // Wait out the settle time after leaving the previous lobby
            if (pendingJoinAt > 0 && Time.unscaledTime < pendingJoinAt)
            {
                pendingJoinLobby = id;
                return;
            }
            // For example, while in lobby A a join to B arrives at time 10: the game leaves A and
            // waits until 11.5. If A is still reported after that, the leave is issued again with
            // a fresh 1.5-second wait.
            if (SteamIntegration.hasLobby)
            {
                if (SteamIntegration.lobby.m_SteamID == id)
                {
                    pendingJoinLobby = 0;
                    GameNotify.Show("You're already in this server.", 3f);
                    return;
                }
                // In another lobby: leave it now and join after the settle time
                pendingJoinLobby = id;
                pendingJoinAt = Time.unscaledTime + LeaveSettleSeconds;
                GameNotify.Show("Leaving this game to join from Discord.", 4f);
                EntangleLogger.Log("[Discord] Leaving this game to join another one from Discord.", ConsoleColor.White);
                // The host shuts the whole server down, while a client only disconnects itself.
                if (Server.instance != null)
                {
                    Server.instance.Shutdown();
                }
                else
                {
                    Client.instance.DisconnectFromServer(false);
                }
                return;
            }
            pendingJoinLobby = 0;
            pendingJoinAt = 0f;
            GameNotify.Show("Joining from Discord.", 3f);
            Client.instance.JoinLobby(new CSteamID(id));
        }

        // Background pipe thread: connect, handshake, pump until the pipe closes
        static void Run()
        {
            // Each pass makes one connection: connect, handshake, subscribe, then pump until the
            // pipe ends. Every exit runs the finally block, which clears the flags and drops the
            // pipe, then waits 2 seconds before dialling again.
            while (running)
            {
                try
                {
                    var stream = Connect();
                    if (stream == null)
                    {
                        // loggedMissing is never reset, so this note appears once even if Discord
                        // is closed and opened several times.
                        if (!loggedMissing) { loggedMissing = true; Note("Discord isn't running. Status stays on Steam until Discord is open."); }
                        Sleep(ContestedRefreshMs);
                        continue;
                    }
                    lock (pipeLock) { pipe = stream; }
                    if (!SendHandshake())
                    {
                        // Not our client id (or an incompatible client): surface it once
                        if (failedClient != clientId) { failedClient = clientId; Note("Discord did not accept the Entanglement Redux application. Check the Application ID."); }
                        Drop();
                        Sleep(ContestedRefreshMs);
                        continue;
                    }
                    // These subscriptions make Discord send the join and Ask to Join events that
                    // Handle reads; their replies come back through Pump as ordinary frames.
                    WriteFrame(Frame, "{\"cmd\":\"SUBSCRIBE\",\"evt\":\"ACTIVITY_JOIN\",\"nonce\":\"join\"}");
                    WriteFrame(Frame, "{\"cmd\":\"SUBSCRIBE\",\"evt\":\"ACTIVITY_JOIN_REQUEST\",\"nonce\":\"ask\"}");
                    connected = true;
                    if (!loggedReady) { loggedReady = true; Note("Discord status connected as Entanglement Redux."); }
                    // Zero lastSent and sendDelay together with dirty make the first Pump
                    // iteration send the current state at once. sending is set last so nothing is
                    // sent before the subscriptions.
                    lastSent = 0;
                    sendDelay = 0;
                    dirty = true;
                    sending = true;
                    Pump();
                }
                catch (Exception e)
                {
                    if (running) EntangleLogger.Warn("Discord invite pipe closed: " + e.Message);
                }
                finally
                {
                    sending = false;
                    connected = false;
                    inviteRequested = false;
                    Drop();
                }
                if (running) Sleep(2000);
            }
        }

        static NamedPipeClientStream Connect()
        {
            // Tries the pipes discord-ipc-0 through discord-ipc-9 with a 150 ms connect timeout
            // each and returns the first that opens. A full miss takes about 1.5 seconds and stops
            // early if running is cleared.
            for (int i = 0; i < 10 && running; i++)
            {
                var stream = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.Connect(150);
                    return stream;
                }
                catch
                {
                    try { stream.Dispose(); } catch { }
                }
            }
            return null;
        }

        static bool SendHandshake()
        {
            WriteFrame(Handshake, "{\"v\":1,\"client_id\":\"" + clientId + "\"}");
            int op;
            string body;
            // Any data frame within 2.5 seconds counts as acceptance unless its opcode is Close;
            // even an empty body passes, because ReadFrame gives "" for length 0.
            return ReadFrame(out op, out body, 2500) == PipeRead.Data && body != null && op != Close;
        }

        static void Pump()
        {
            // Each iteration may check for rivals, send the activity and open the invite dialog
            // before reading. The 250 ms read timeout therefore bounds how long a state change
            // waits, apart from sendDelay.
            while (running && pipe != null && pipe.IsConnected)
            {
                CheckRivals();
                TrySend();
                TryInviteDialog();
                int op;
                string body;
                // A TIMEOUT is the common case, not a failure: frames only flow when Discord has
                // something to say. Timeouts must not crash the session or it redials every 2s.
                var read = ReadFrame(out op, out body, 250);
                if (read == PipeRead.Timeout)
                {
                    continue;
                }
                if (read != PipeRead.Data || body == null)
                {
                    return; // genuinely closed
                }
                if (op == Close)
                {
                    return;
                }
                if (op == Ping)
                {
                    // The ping body is echoed back unchanged as the pong.
                    WriteFrame(Pong, body);
                    continue;
                }
                Handle(body);
            }
        }

        static void Handle(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            // JsonString matches the first "evt" key anywhere in the payload, not only at the top
            // level.
            string evt = JsonString(json, "evt");
            // Steam join only: the secret carries the lobby id.
            if (evt == "ACTIVITY_JOIN")
            {
                // BuildActivity writes the secret as "L" plus the lobby id, so "L12345" gives
                // 12345. A secret with no digits gives 0, which is not queued.
                ulong id = ParseLobbySecret(JsonString(json, "secret"));
                if (id != 0) joins.Enqueue(id);
                return;
            }
            // A Discord user's Ask to Join, answered from this lobby's current state.
            if (evt == "ACTIVITY_JOIN_REQUEST")
            {
                string userId = UserId(json);
                string name = JsonString(json, "username");
                // Without a requester id the request can be neither accepted nor closed, so it is
                // ignored with no toast.
                if (string.IsNullOrEmpty(userId)) return;
                string who = string.IsNullOrEmpty(name) ? "Someone" : name;
                // The answer depends only on the lobby state at the time the request arrives; Host
                // leaves the request open for the player to answer in Discord.
                switch (AnswerAsk())
                {
                    case AskAnswer.Accept:
                        SendJoinInvite(userId);
                        toasts.Enqueue(who + " wants to join. Letting them in!");
                        break;
                    case AskAnswer.Host:
                        toasts.Enqueue(who + " asked to join on Discord. Accept or decline it in Discord.");
                        break;
                    default:
                        CloseJoinRequest(userId);
                        toasts.Enqueue("Turned down a Discord join request: the server is full or locked.");
                        break;
                }
                return;
            }
            if (evt == "ERROR")
            {
                string message = JsonString(json, "message") ?? "unknown";
                // Matching is done on the lower-cased message. Logo words are checked before party
                // words, so a message containing both lowers logoMode first.
                string m = message.ToLower();
                // A dead large_image must not cost us the whole status card: drop to
                // the image URL, then to text-only, before reporting an error.
                if (logoMode < 2 && (m.Contains("image") || m.Contains("asset") || m.Contains("url")))
                {
                    // For example, the first image error switches to the hosted URL, and a second
                    // one stops sending assets. Later image errors fall through to the checks
                    // below.
                    logoMode++;
                    lastSent = 0;
                    sendDelay = 0;
                    dirty = true;
                    Note(logoMode == 1 ? "Discord rejected the portal logo. Trying the hosted image." : "Discord rejected the logo. Status text is still on.");
                    return;
                }
                // If Discord rejects the party fields, retry once without the privacy field.
                if (activityMode < 1 && (m.Contains("privacy") || m.Contains("party") || m.Contains("secret") || m.Contains("join") || m.Contains("instance")))
                {
                    activityMode = 1;
                    lastSent = 0;
                    sendDelay = 0;
                    dirty = true;
                    Note("Discord rejected the party privacy field (" + message + "). Retrying the join secret.");
                    return;
                }
                // Repeated identical errors produce one note until a different message arrives.
                if (message != lastError)
                {
                    lastError = message;
                    Note("Discord status update failed: " + lastError);
                }
                // Back off and let the normal cadence resend the newest state.
                sendDelay = ContestedRefreshMs * 3;
                dirty = true;
                    return;
            }
        }
        // Sender: publish the latest revision promptly after transitions, with a
        // slower periodic refresh.
        static void TrySend()
        {
            // Returns when not yet connected or when stopping, so state changes made before the
            // handshake are sent once sending turns on.
            if (!sending || !running)
            {
                return;
            }
            int now = Environment.TickCount;
            int rev;
            string activity;
            bool hadLobby;
            lock (gate)
            {
                // Refresh every 5 s while in a lobby or while another app competes for the status
                int refreshMs = (inLobby || rival != null) ? ContestedRefreshMs : RefreshMs;
                // The unchecked subtraction keeps the elapsed time right when TickCount wraps. For
                // example, in a lobby with lastSent at T, dirty is set again at T+5000, and the
                // 4000 ms sendDelay has passed, so the state is sent.
                if (!dirty && lastSent != 0 && unchecked(now - lastSent) >= refreshMs)
                {
                    dirty = true;
                }
                if (!dirty || (lastSent != 0 && unchecked(now - lastSent) < sendDelay))
                {
                    return;
                }
                rev = revision;
                hadLobby = inLobby;
                // The frame is built under gate so it shows one consistent state, while the write
                // below happens outside gate so a slow pipe never blocks the main-thread setters.
                activity = BuildActivity();
            }
            try
            {
                WriteFrame(Frame, activity);
            }
            catch (Exception e)
            {
                // A failed write leaves lastSent unchanged, so the next iteration tries again
                // subject to the same delay.
                dirty = true;
                Note("Discord status send failed: " + e.Message);
                return;
            }
            lock (gate)
            {
                // A newer transition may arrive while the request is in flight. Never erase it.
                if (revision == rev)
                {
                    dirty = false;
                }
            }
            // The first send after Refresh, SetLobby or a reconnect counts as first because those
            // clear lastSent.
            bool firstSend = lastSent == 0;
            lastSent = now;
            sendDelay = 4000;
            if (hadLobby && firstSend)
            {
                Note("Discord lobby status sent.");
            }
        }

        /// <summary>The name of a running app that may take over the Discord status, or null.</summary>
        public static string RivalApp { get { return rival; } }

        static void CheckRivals()
        {
            int now = Environment.TickCount;
            // A scan runs at most once every RivalCheckMs; the unchecked difference handles
            // TickCount wrap.
            if (nextRivalCheck != 0 && unchecked(now - nextRivalCheck) < 0) return;
            nextRivalCheck = now + RivalCheckMs;

            string found = null;
            // Stops at the first name with a running process, so only one rival is reported at a
            // time.
            for (int i = 0; i < rivals.Length && found == null; i++)
            {
                Process[] matches = null;
                try
                {
                    matches = Process.GetProcessesByName(rivals[i]);
                    if (matches != null && matches.Length > 0) found = rivals[i];
                }
                catch { }
                finally
                {
                    // Release the process handles right away
                    if (matches != null) foreach (var m in matches) try { m.Dispose(); } catch { }
                }
            }

            // A note is queued both when a rival appears and when it goes away; rival changes only
            // here.
            if (found != rival)
            {
                Note(found != null
                    ? "[Discord] " + found + " is running: sending our status every "
                        + (ContestedRefreshMs / 1000) + " s to stay on top of its own"
                    : "[Discord] " + rival + " closed");
                rival = found;
            }

            // Tell the player once while in a lobby
            bool lobby;
            lock (gate) { lobby = inLobby; }
            // The warning waits until the player is in a lobby, and once shown it is never
            // repeated.
            if (found != null && lobby && !toldRival)
            {
                toldRival = true;
                string message = "You currently have " + found + " running. "
                    + found + " can take over Entanglement Redux's Discord status (rich presence), "
                    + "so Discord invites may not work. Please close " + found + " to invite friends through Discord.";
                warnings.Enqueue("[Discord] " + message);
                longToasts.Enqueue(message);
            }
        }

        static void TryInviteDialog()
        {
            if (!inviteRequested || !sending || !running) return;
            // The flag is cleared before the write, so a failed attempt is not retried without a
            // new request.
            inviteRequested = false;
            int pid = Process.GetCurrentProcess().Id;
            try
            {
                WriteFrame(Frame, "{\"cmd\":\"OPEN_INVITE_DIALOG\",\"nonce\":\"invite\",\"args\":{\"pid\":" + pid + "}}");
                Note("Discord invite window opened.");
            }
            catch { Note("Couldn't open the Discord invite window."); }
        }

        static string BuildActivity()
        {
            // Runs under gate from TrySend, so the fields read below are consistent with one
            // another.
            string nonceText = (++nonce).ToString();
            int pid = Process.GetCurrentProcess().Id;
            var activity = new System.Collections.Generic.List<string>();
            activity.Add("\"type\":0");
            if (logoMode == 0) activity.Add("\"assets\":{\"large_image\":\"" + LogoAsset + "\",\"large_text\":\"Entanglement Redux\"}");
            else if (logoMode == 1) activity.Add("\"assets\":{\"large_image\":\"" + LogoUrl + "\",\"large_text\":\"Entanglement Redux\"}");
            // A lobby is joinable when joining is allowed, it is unlocked and it has room.
            // Visibility does not count here: a private lobby still gets a join secret with
            // privacy 0, and Ask to Join requests are left to the host.
            bool joinable = allowJoin && activityMode < 2 && inLobby && !locked && current < limit;
            string line = string.IsNullOrEmpty(statusLine) ? "Playing Entanglement Redux" : statusLine;
            // An empty or one-character status line is replaced by the default text.
            if (line.Length < 2) line = "Playing Entanglement Redux";
            activity.Add("\"details\":\"" + Esc(line) + "\"");
            if (inLobby)
            {
                activity.Add("\"state\":\"" + current + "/" + limit + "\"");
            }
            else if (!string.IsNullOrEmpty(scene) && scene.Length >= 2 && (statusLine == null || statusLine.IndexOf(scene, StringComparison.Ordinal) < 0))
            {
                activity.Add("\"state\":\"" + Esc(scene) + "\"");
            }
            if (inLobby)
            {
                string lobbyText = lobbyId.ToString();
                string size = "\"size\":[" + current + "," + limit + "]";
                // For example, a public unlocked lobby at 3/4 with activityMode 0 gets a party
                // with privacy 1 plus a join secret. At 4/4 the party carries only its id and
                // size.
                if (joinable && activityMode == 0)
                {
                    activity.Add("\"party\":{\"id\":\"" + lobbyText + "\"," + size + ",\"privacy\":" + (visibility == ServerVisibility.Public ? 1 : 0) + "}");
                }
                else
                {
                    activity.Add("\"party\":{\"id\":\"" + lobbyText + "\"," + size + "}");
                }
                if (joinable)
                {
                    activity.Add("\"secrets\":{\"join\":\"L" + lobbyText + "\"}");
                    activity.Add("\"instance\":true");
                }
            }
            // startedAt is stored in milliseconds, and this field is sent in seconds.
            if (inLobby && startedAt > 0) activity.Add("\"timestamps\":{\"start\":" + (startedAt / 1000) + "}");
            return "{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"" + nonceText + "\",\"args\":{\"pid\":" + pid + ",\"activity\":{" + string.Join(",", activity) + "}}}";
        }

        public static string PlayingLine(string level, bool showPlayers, int members, int capacity)
        {
            level = CleanScene(level);
            // For example, ("Hub", true, 2, 8) gives "Playing Entanglement Redux - (Hub - 2/8)"
            // and ("", false, 0, 0) gives "Playing Entanglement Redux".
            if (showPlayers && capacity > 0)
            {
                string fraction = members + "/" + capacity;
                return string.IsNullOrEmpty(level)
                    ? "Playing Entanglement Redux - (" + fraction + ")"
                    : "Playing Entanglement Redux - (" + level + " - " + fraction + ")";
            }
            return string.IsNullOrEmpty(level) ? "Playing Entanglement Redux" : "Playing Entanglement Redux - " + level;
        }

        // Empty for no level; long names are capped at 64 characters
        static string CleanScene(string level)
        {
            // The literal "undefined" is also treated as no level.
            if (string.IsNullOrEmpty(level) || level == "undefined") return "";
            return level.Length > 64 ? level.Substring(0, 64) : level;
        }

        static void RegisterSteamJoin(string applicationId)
        {
            // Register Steam's launch of the game for Discord's join protocol
            try
            {
                // Without a Steam install path in the user registry, nothing is registered and no
                // warning is logged.
                var steamExe = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null) as string;
                if (string.IsNullOrEmpty(steamExe)) return;
                steamExe = steamExe.Replace('/', '\\');
                string command = "\"" + steamExe + "\" steam://rungameid/823500";
                // Creates a per-user URL protocol named after the application id. Its open command
                // starts the Steam executable with a rungameid URL, so Discord can launch the game
                // through Steam. Registry failures only log a warning.
                using (var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\discord-" + applicationId))
                {
                    if (protocol == null) return;
                    protocol.SetValue("", "URL:Run game " + applicationId + " protocol");
                    protocol.SetValue("URL Protocol", "");
                    using (var icon = protocol.CreateSubKey("DefaultIcon")) icon?.SetValue("", steamExe);
                    using (var open = protocol.CreateSubKey(@"shell\open\command")) open?.SetValue("", command);
                }
            }
            catch (Exception e)
            {
                EntangleLogger.Warn("Couldn't register Discord join launch: " + e.Message);
            }
        }

        // One frame: { int32 opcode, int32 length, UTF-8 json }, little endian
        enum PipeRead { Data, Timeout, Closed }

        static PipeRead ReadFrame(out int opcode, out string body, int timeoutMs)
        {
            opcode = Close;
            body = null;
            var header = new byte[8];
            // Header and body each get their own timeout in separate Fill calls, so a complete
            // frame can take up to twice timeoutMs.
            var r = Fill(header, 8, timeoutMs);
            if (r != PipeRead.Data)
            {
                return r;
            }
            opcode = BitConverter.ToInt32(header, 0);
            int length = BitConverter.ToInt32(header, 4);
            // A negative length or one above 64 KiB is treated as a closed pipe, which ends Pump
            // and leads to a reconnect.
            if (length < 0 || length > 65536)
            {
                return PipeRead.Closed;
            }
            if (length == 0)
            {
                body = "";
                return PipeRead.Data;
            }
            var data = new byte[length];
            r = Fill(data, length, timeoutMs);
            if (r != PipeRead.Data)
            {
                return r;
            }
            body = Encoding.UTF8.GetString(data);
            return PipeRead.Data;
        }

        static PipeRead Fill(byte[] buffer, int count, int timeoutMs)
        {
            // Read only what PeekNamedPipe reports as present, then yield briefly
            int got = 0;
            // The timeout counts from here and covers the whole frame.
            int started = Environment.TickCount;
            while (got < count && running)
            {
                int read;
                try
                {
                    // The pipe is shared: only touch it under pipeLock. If Discord drops,
                    // treat the pipe as closed.
                    lock (pipeLock)
                    {
                        if (pipe == null || !pipe.IsConnected)
                        {
                            return PipeRead.Closed;
                        }
                        uint available;
                        // The available byte count lets Read ask only for bytes already present,
                        // so Read does not wait on Discord while pipeLock is held.
                        if (!PeekNamedPipe(pipe.SafePipeHandle, IntPtr.Zero, 0, IntPtr.Zero, out available, IntPtr.Zero))
                        {
                            return PipeRead.Closed;
                        }
                        if (available == 0)
                        {
                            read = 0;
                        }
                        else
                        {
                            int want = count - got;
                            if (available < (uint)want) want = (int)available;
                            read = pipe.Read(buffer, got, want);
                        }
                    }
                }
                catch
                {
                    return PipeRead.Closed;
                }
                if (read > 0)
                {
                    got += read;
                    continue;
                }
                // A timeout of zero or less returns Timeout on the first empty poll; otherwise
                // empty polls repeat every 20 ms until the time runs out.
                if (timeoutMs <= 0 || unchecked(Environment.TickCount - started) > timeoutMs)
                {
                    return PipeRead.Timeout;
                }
                System.Threading.Thread.Sleep(20);
            }
            // Reached when running is cleared mid-frame; a partial buffer is reported as Closed.
            if (got != count)
            {
                return PipeRead.Closed;
            }
            return PipeRead.Data;
        }

        /// <summary>
        /// Win32 call that reports the bytes waiting in the pipe without removing them; only
        /// totalBytesAvail is used.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool PeekNamedPipe(Microsoft.Win32.SafeHandles.SafePipeHandle handle,
            IntPtr buffer, uint nBufferSize, IntPtr bytesRead,
            out uint totalBytesAvail, IntPtr bytesLeftThisMessage);

        static void Note(string message)
        {
            // Empty messages are dropped here, and DrainJoins skips any empty message too.
            if (string.IsNullOrEmpty(message)) return;
            notes.Enqueue(message);
        }

        static void WriteFrame(int opcode, string json)
        {
            // The header length is the UTF-8 byte count, which can exceed the character count for
            // non-ASCII text.
            var body = Encoding.UTF8.GetBytes(json ?? "");
            var header = new byte[8];
            BitConverter.GetBytes(opcode).CopyTo(header, 0);
            BitConverter.GetBytes(body.Length).CopyTo(header, 4);
            // Header, body and flush happen under one lock so they cannot interleave with Stop or
            // Drop disposing the pipe. A closed pipe throws IOException, which Run or the callers
            // catch.
            lock (pipeLock)
            {
                if (pipe == null || !pipe.IsConnected)
                {
                    throw new IOException("Discord pipe is closed.");
                }
                pipe.Write(header, 0, 8);
                pipe.Write(body, 0, body.Length);
                pipe.Flush();
            }
        }

        static void Drop()
        {
            lock (pipeLock)
            {
                try { pipe?.Dispose(); } catch { }
                pipe = null;
            }
        }

        static void Sleep(int ms)
        {
            int left = ms;
            // Sleeps in 50 ms steps so Stop ends the wait within about 50 ms.
            while (running && left > 0)
            {
                int step = left > 50 ? 50 : left;
                Thread.Sleep(step);
                left -= step;
            }
        }

        enum AskAnswer { Accept, Host, Decline }

        static AskAnswer AnswerAsk()
        {
            lock (gate)
            {
                // Declines when not in a lobby, when the lobby is locked or when it is full. A
                // private lobby leaves the request to the host, and any other lobby accepts
                // automatically.
                if (!inLobby || locked || current >= limit) return AskAnswer.Decline;
                return visibility == ServerVisibility.Private ? AskAnswer.Host : AskAnswer.Accept;
            }
        }

        static void SendJoinInvite(string userId)
        {
            int pid = Process.GetCurrentProcess().Id;
            // userId is inserted into the JSON exactly as UserId returned it.
            WriteFrame(Frame, "{\"cmd\":\"SEND_ACTIVITY_JOIN_INVITE\",\"nonce\":\"yes\",\"args\":{\"user_id\":\"" + userId + "\",\"pid\":" + pid + "}}");
        }

        static void CloseJoinRequest(string userId)
        {
            WriteFrame(Frame, "{\"cmd\":\"CLOSE_ACTIVITY_JOIN_REQUEST\",\"nonce\":\"no\",\"args\":{\"user_id\":\"" + userId + "\"}}");
        }

        // Reads the first run of digits in the join secret as the Steam lobby id
        static ulong ParseLobbySecret(string secret)
        {
            // Skips leading non-digits and reads digits up to the first non-digit, so "L42x7"
            // gives 42; a secret with no digits gives 0.
            if (string.IsNullOrEmpty(secret)) return 0;
            int i = 0;
            while (i < secret.Length && !char.IsDigit(secret[i])) i++;
            ulong value = 0;
            for (int d = i; d < secret.Length; d++)
            {
                char c = secret[d];
                if (!char.IsDigit(c)) break;
                value = value * 10 + (ulong)(c - '0');
            }
            return value;
        }

        // The Ask event's requester id
        static string UserId(string json)
        {
            // Looks for "id" only after the first "user" key, so the requester's id wins over
            // other ids. For example, {"user":{"id":"5"}} gives "5". If that fails, it searches
            // the whole payload for "user_id".
            int u = json.IndexOf("\"user\"", StringComparison.Ordinal);
            return JsonString(u >= 0 ? json.Substring(u) : json, "id") ?? JsonString(json, "user_id");
        }

        // Minimal JSON string getter: enough for Discord IPC payloads.
        static string JsonString(string json, string key)
        {
            // Takes the first occurrence of the quoted key at any depth and expects its value to
            // be a quoted string.
            string needle = "\"" + key + "\"";
            int at = json.IndexOf(needle, StringComparison.Ordinal);
            if (at < 0) return null;
            int colon = json.IndexOf(':', at + needle.Length);
            if (colon < 0) return null;
            int q = json.IndexOf('"', colon + 1);
            if (q < 0) return null;
            var sb = new StringBuilder();
            for (int i = q + 1; i < json.Length; i++)
            {
                char c = json[i];
                // An escape keeps the next character as it is, so \" becomes a quote and \n
                // becomes the letter n.
                if (c == '\\' && i + 1 < json.Length) { sb.Append(json[++i]); continue; }
                if (c == '"') return sb.ToString();
                sb.Append(c);
            }
            // Returns null when the closing quote is never found.
            return null;
        }

        static string Esc(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Escapes backslashes and quotes and turns newlines into \n. Other characters
                // below space are dropped rather than escaped.
                if (c == '\\' || c == '"') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c >= ' ') sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Marks the end of a file transfer with a 10-byte message: a 16-bit transfer id followed by an
    /// 8-byte hash, both handed to FileTransferManager.OnEndReceived together with the sender.
    /// </summary>
    public class FileTransferEndMessageHandler : NetworkMessageHandler<FileTransferEndData>
    {
        public override byte? MessageIndex { get { return BuiltInMessageType.FileTransferEnd; } }

        public override NetworkMessage CreateMessage(FileTransferEndData data)
        {
            var message = new NetworkMessage();
            message.messageData = new byte[2 + 8];
            int i = 0;
            // The id is written low byte first by hand, so its order does not depend on the
            // machine. The hash uses BitConverter's machine byte order on both sides.
            message.messageData[i++] = (byte)(data.transferId & 0xFF);
            message.messageData[i++] = (byte)((data.transferId >> 8) & 0xFF);
            Array.Copy(BitConverter.GetBytes(data.hash), 0, message.messageData, i, 8);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // Payloads shorter than 10 bytes are dropped without notice.
            if (message.messageData == null || message.messageData.Length < 2 + 8)
            {
                return;
            }
            int i = 0;
            // Rebuilds the id from the two bytes, low byte first; for example 0x34, 0x12 gives
            // 0x1234.
            ushort id = (ushort)(message.messageData[i] | (message.messageData[i + 1] << 8));
            i += 2;
            ulong hash = BitConverter.ToUInt64(message.messageData, i);

            Entanglement.Sync.FileTransferManager.OnEndReceived(sender, id, hash);
        }
    }

    public class FileTransferEndData : NetworkMessageData
    {
        public ushort transferId;
        public ulong hash;
    }
}
