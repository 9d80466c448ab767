using System.Collections.Generic;
using Entanglement.Data;
using Entanglement.Managers;
using HarmonyLib;
using UnityEngine;

namespace Entanglement.Network
{
    public class SlowMoMessageHandler : NetworkMessageHandler<SlowMoMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.SlowMo;

        public override NetworkMessage CreateMessage(SlowMoMessageData data)
        {
            var m = new NetworkMessage();
            // [step:1][userId:8]; the handler still reads messages of one byte and falls back to
            // the sender.
            m.messageData = new byte[1 + 8];
            m.messageData[0] = data.step;
            var id = System.BitConverter.GetBytes(data.userId);
            for (var i = 0; i < id.Length; i++)
                m.messageData[1 + i] = id[i];
            return m;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < 1)
                return;

            var step = message.messageData[0];

            // Under HostOnly the host's clock drives everyone, so the host neither applies nor
            // relays a client's step.
            if (Server.instance != null && SlowMoSync.Mode == SlowMoSyncMode.HostOnly)
                return;

            // Key the step by who it belongs to, not by which socket it arrived on. Only the host
            // hears a client's message directly; what it rebroadcasts appears to come from the host.
            var userId = sender;
            if (Server.instance == null && message.messageData.Length >= 9)
            {
                var carried = System.BitConverter.ToInt64(message.messageData, 1);
                // Zero means no user was carried, so the sender stays the key.
                if (carried != 0) userId = carried;
            }

            // A client hears its own rebroadcast too. Applying it echoes the clock back.
            if (userId == SteamIntegration.currentUserId)
                return;

            SlowMoSync.OnRemote(userId, step);

            // Everyone mode: the host relays, carrying who each step is for.
            if (Server.instance != null && SlowMoSync.Mode == SlowMoSyncMode.Everyone)
            {
                var relay = NetworkMessage.CreateMessage(BuiltInMessageType.SlowMo,
                    new SlowMoMessageData { step = step, userId = sender });
                if (relay != null)
                    Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, relay.GetBytes(), sender);
            }
        }
    }

    public class SlowMoMessageData : NetworkMessageData
    {
        public byte step;
        // Whose step this is, and a relaying host keeps it -- see HandleMessage.
        public long userId;
    }

    // Notes the start of the local player's death, so slow motion is not held through it.
    [HarmonyPatch(typeof(Player_Health), "Death")]
    public static class SlowMoDeathPatch
    {
        public static void Prefix()
        {
            // Errors are swallowed so a slow-motion failure can never stop the game's death
            // routine.
            try { SlowMoSync.NoteDeathStarting(); } catch { }
        }
    }

    // Every step of the clock, the player's or the game's own, is noted as this player's step;
    // under HostOnly a client's own is refused except while dying.
    [HarmonyPatch(typeof(Control_GlobalTime), nameof(Control_GlobalTime.STEP_TIMESCALE))]
    public static class SlowMoStepPatch
    {
        public static bool Prefix()
        {
            return SlowMoSync.Applying || !SlowMoSync.BlocksLocalInput();
        }

        public static void Postfix(Control_GlobalTime __instance)
        {
            SlowMoSync.NoteLocalStep(__instance.cur_timeScaleStep);
        }
    }

    // Time scale is global, but each player picks their own step. The mode is shared through the
    // lobby data, the steps through SlowMo messages.
    public static class SlowMoSync
    {
        public const string LobbyKey = "slowmo";

        static Control_GlobalTime clock;
        /// <summary>
        /// The step this player has confirmed as their own, 0-8.
        /// </summary>
        static int owned;
        static bool applying;
        static int hostStep;
        static bool haveHost;
        static int risingFrame;
        /// <summary>
        /// Seconds after Death starts that still count as dying, before the death flags catch up.
        /// </summary>
        const float DeathLead = 0.5f;
        const float DyingLimit = 20f;
        static AudioSource speaker;
        const float CueGap = 0.15f;

        static SlowMoSyncMode mode = SlowMoSyncMode.Off;
        static int lastSent = -1;
        static float lastSend = -10f;
        static int risingStep = -1;
        static int lastWorld = -1;
        static readonly Dictionary<long, int> remotes = new Dictionary<long, int>();
        static readonly Dictionary<long, float> remoteTimes = new Dictionary<long, float>();
        static float deathStartedAt = -10f;
        static float dyingSince = -1f;
        static float lastCue = -10f;

        public static SlowMoSyncMode Mode => mode;

        // True while this class itself is stepping the clock.
        public static bool Applying => applying;

        public static string Label()
        {
            return mode == SlowMoSyncMode.HostOnly ? "Slow Mo Host"
                : mode == SlowMoSyncMode.Everyone ? "Slow Mo Everyone"
                : "Slow Mo Off";
        }

        public static void Cycle()
        {
            // Off → HostOnly → Everyone → Off; this assumes the enum has exactly three values in
            // that order.
            SetMode((SlowMoSyncMode)(((int)mode + 1) % 3));
        }

        public static void SetMode(SlowMoSyncMode next)
        {
            // Clients follow the host; only the host may change the mode.
            if (SteamIntegration.hasLobby && !SteamIntegration.isHost)
                return;

            mode = next;
            // Forces the next Tick to send, so peers hear the step under the new mode at once.
            lastSent = -1;

            // The host writes the mode into the lobby data, where clients read it in
            // RefreshFromLobby.
            if (SteamIntegration.isHost)
                Server.instance?.UpdateLobbyConfig();
        }

        public static void OnSceneLoaded()
        {
            clock = null;
            remotes.Clear();
            remoteTimes.Clear();
            // The host keeps its step across loads, since under HostOnly it drives the clients'
            // clocks.
            if (!SteamIntegration.isHost) owned = 0;
            applying = false;
            lastSent = -1;
            risingStep = -1;
            lastWorld = -1;
            speaker = null;
            dyingSince = -1f;
        }

        // Under HostOnly a client may not change its step, except while dying.
        public static bool BlocksLocalInput()
        {
            if (!SteamIntegration.hasLobby || mode != SlowMoSyncMode.HostOnly)
                return false;

            return !SteamIntegration.isHost && !LocalDying();
        }

        public static void NoteLocalStep(int step)
        {
            if (applying || BlocksLocalInput())
                return;

            if (step < 0) step = 0;
            if (step > 8) step = 8;

            // Lowering the step, or playing with no lobby, takes effect at once. A rise waits a
            // frame in Tick, so a rise that comes with a death can be dropped.
            if (step <= owned || !SteamIntegration.hasLobby)
            {
                owned = step;
                risingStep = -1;
                return;
            }

            if (LocalDying())
                return;

            risingStep = step;
            risingFrame = UnityEngine.Time.frameCount;
        }

        public static void NoteDeathStarting()
        {
            deathStartedAt = UnityEngine.Time.realtimeSinceStartup;
        }

        public static bool LocalDying()
        {
            if (!SteamIntegration.hasLobby) return false;

            var dying = PlayerDeathManager.hasDied
                || UnityEngine.Time.realtimeSinceStartup - deathStartedAt < DeathLead;
            if (!dying)
            {
                try
                {
                    var health = PlayerScripts.playerHealth;
                    dying = health != null && (!health.alive || health.deathIsImminent || health.curr_Health <= 0f);
                }
                catch { dying = false; }
            }
            if (!dying)
            {
                dyingSince = -1f;
                return false;
            }

            // Dying stops counting after DyingLimit seconds, so a state that never ends does not
            // hold forever.
            if (dyingSince < 0f) dyingSince = UnityEngine.Time.realtimeSinceStartup;
            // With DyingLimit 20, a player stuck dying from t=100 counts as dying until t=120, and
            // as alive after that.
            return UnityEngine.Time.realtimeSinceStartup - dyingSince < DyingLimit;
        }

        public static float NormalFixedDeltaTime()
        {
            var c = Clock();
            if (c == null) return 0f;
            try { return c.def_FixedDeltaTime; } catch { return 0f; }
        }

        // After a death, put the clock back on the step the world should be at.
        public static void AfterDeath()
        {
            risingStep = -1;

            var c = Clock();
            if (c == null) return;

            // A world step of 0 stands for normal speed when sync is off.
            var worldStep = mode == SlowMoSyncMode.Off || !SteamIntegration.hasLobby
                ? 0 : WorldStep();

            int current;
            try { current = c.cur_timeScaleStep; } catch { return; }
            if (current == worldStep) return; // Already there.

            // The flag stays set while the clock is stepped, so NoteLocalStep does not take this
            // change as the player's own.
            applying = true;
            try { c.STEP_TIMESCALE(worldStep); } catch { }
            applying = false;
        }

        public static void Tick()
        {
            if (!SteamIntegration.hasLobby)
            {
                remotes.Clear();
                remoteTimes.Clear();
                haveHost = false;
                return;
            }

            RefreshFromLobby();

            // A rising step is confirmed a frame later, unless dying.
            if (risingStep >= 0 && UnityEngine.Time.frameCount > risingFrame)
            {
                if (!LocalDying()) owned = risingStep;
                risingStep = -1;
            }

            if (mode == SlowMoSyncMode.Off) return;
            if (mode == SlowMoSyncMode.HostOnly && !SteamIntegration.isHost) return;

            // A step is sent at once when it changes, and otherwise at least once a second, so
            // peers never drop it as stale after 2.5 s.
            if (UnityEngine.Time.realtimeSinceStartup - lastSend < 1.0f && owned == lastSent) return;
            Send(owned);
        }

        public static void Apply()
        {
            if (!SteamIntegration.hasLobby || mode == SlowMoSyncMode.Off) return;
            // Under HostOnly the host's clock already sets the world step, so there is nothing to
            // apply.
            if (mode == SlowMoSyncMode.HostOnly && SteamIntegration.isHost) return;
            // A dying player's clock is left to the game's own death slow motion.
            if (LocalDying()) return;

            var c = Clock();
            if (c == null) return;

            var step = WorldStep();
            var mine = Mine();

            // The world moved to a step that is not ours, or dropped.
            var moved = lastWorld >= 0 && step != lastWorld && step != mine;
            // Seen from 3 to 1: moved if 1 is not ours, dropped either way; the sound plays only
            // if the drop lands on our step, or the world moved.
            var dropped = lastWorld >= 0 && step < lastWorld;
            lastWorld = step;

            int current;
            try { current = c.cur_timeScaleStep; } catch { return; }
            if (current == step) return;

            var whoosh = moved || (dropped && step == mine);

            if (EntangleLogger.verbose)
            {
                EntangleLogger.Debug($"[SlowMo] Clock {current} -> {step} ({SlowMoSyncModeText()}"
                    + $", ours {mine}, others' highest {RemoteMax()})"
                    + (whoosh ? ", with the whoosh" : ", silent"),
                    System.ConsoleColor.White);
            }

            if (whoosh)
            {
                // Play the clock's own clip for the direction of the change.
                PlayCue(c, step > current);
            }
            applying = true;
            try { c.STEP_TIMESCALE(step); } catch { }
            applying = false;
        }

        static string SlowMoSyncModeText()
        {
            return mode != SlowMoSyncMode.HostOnly ? "everyone" : "host only";
        }

        // Our own step, counting one still being confirmed.
        static int Mine()
        {
            // A rise waiting for its frame already counts, so the local clock does not fall back
            // for one frame.
            return risingStep > owned ? risingStep : owned;
        }

        // Under HostOnly the host's step; otherwise the highest of ours and the others'.
        static int WorldStep()
        {
            if (mode == SlowMoSyncMode.HostOnly)
            {
                if (SteamIntegration.isHost) return Mine();
                // Until the host is heard from, a client runs at normal speed.
                if (!haveHost) return 0;
                return hostStep;
            }

            var step = Mine();
            var other = RemoteMax();
            return other > step ? other : step;
        }

        static void PlayCue(Control_GlobalTime c, bool slowing)
        {
            // Changes closer than 0.15 s apart share a single cue.
            if (UnityEngine.Time.realtimeSinceStartup - lastCue < CueGap) return;

            AudioClip clip = null;
            try { clip = slowing ? c.decelTime : c.accelTime; } catch { }
            if (clip == null) return;

            try
            {
                if (!speaker)
                {
                    speaker = new GameObject("Entanglement SlowMo Cue").AddComponent<AudioSource>();
                    speaker.playOnAwake = false;
                    speaker.loop = false;
                    // 2D, and no doppler either.
                    speaker.spatialBlend = 0f;
                    speaker.dopplerLevel = 0f;
                }
                try
                {
                    var group = c.mixerGroup;
                    if (group != null) speaker.outputAudioMixerGroup = group;
                }
                catch { }
                speaker.Stop();
                speaker.clip = clip;
                speaker.Play();
                lastCue = UnityEngine.Time.realtimeSinceStartup;
            }
            catch (System.Exception e)
            {
                EntangleLogger.Debug($"[SlowMo] Could not play the slow-mo sound: {e.Message}",
                    System.ConsoleColor.White);
            }
        }

        public static void OnRemote(long sender, int step)
        {
            RefreshFromLobby();

            if (mode == SlowMoSyncMode.Off) return;
            // HostOnly: only the host's clock counts.
            if (mode == SlowMoSyncMode.HostOnly && sender != SteamIntegration.lobbyOwnerId)
                return;

            // Clamped to 0-8, the same range as local steps.
            if (step < 0) step = 0;
            if (step > 8) step = 8;

            if (!remotes.TryGetValue(sender, out var was) || was != step)
            {
                EntangleLogger.Debug($"[SlowMo] {sender} is on step {step}"
                    + (remotes.ContainsKey(sender) ? $" (was {was})" : ""),
                    System.ConsoleColor.White);
            }

            remotes[sender] = step;
            remoteTimes[sender] = UnityEngine.Time.realtimeSinceStartup;

            // HostOnly's authoritative step.
            if (sender == SteamIntegration.lobbyOwnerId)
            {
                hostStep = step;
                haveHost = true;
            }
        }

        static Control_GlobalTime Clock()
        {
            // The clock is cached until OnSceneLoaded clears it, so FindObjectOfType runs once per
            // scene.
            if (clock != null) return clock;
            try { clock = Object.FindObjectOfType<Control_GlobalTime>(); }
            catch { clock = null; }
            return clock;
        }

        static void RefreshFromLobby()
        {
            // The host owns the mode, so only clients read it from the lobby.
            if (!SteamIntegration.hasLobby || SteamIntegration.isHost) return;

            var value = Steamworks.SteamMatchmaking.GetLobbyData(SteamIntegration.lobby, LobbyKey);
            if (string.IsNullOrEmpty(value)) return;

            if (!System.Enum.TryParse(value, out SlowMoSyncMode parsed)) return;
            if (parsed == mode) return;

            mode = parsed;
            lastSent = -1;
        }

        // The highest step among the players heard from in the last 2.5 seconds; the others are
        // dropped.
        static int RemoteMax()
        {
            var highest = 0;
            var now = UnityEngine.Time.realtimeSinceStartup;
            List<long> gone = null;

            foreach (var pair in remotes)
            {
                // A player with no timestamp, or silent for over 2.5 s, drops out; e.g. a player
                // last heard 3 s ago no longer holds the world slowed.
                if (!remoteTimes.TryGetValue(pair.Key, out var at) || now - at > 2.5f)
                {
                    (gone ?? (gone = new List<long>())).Add(pair.Key);
                    continue;
                }

                var step = pair.Value;
                if (step > highest) highest = step;
            }

            if (gone != null)
            {
                // Removed after the loop, since a Dictionary cannot be changed while it is being
                // enumerated.
                for (var i = 0; i < gone.Count; i++)
                {
                    remotes.Remove(gone[i]);
                    remoteTimes.Remove(gone[i]);
                }
            }

            return highest;
        }

        static void Send(int step)
        {
            if (Node.activeNode == null) return;

            if (step < 0) step = 0;
            // Clamped to a byte for the message; local steps are already 0-8.
            if (step > 255) step = 255;

            var msg = NetworkMessage.CreateMessage(BuiltInMessageType.SlowMo, new SlowMoMessageData { step = (byte)step, userId = SteamIntegration.currentUserId });
            Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, msg.GetBytes());
            lastSent = step;
            lastSend = UnityEngine.Time.realtimeSinceStartup;
        }
    }
}
