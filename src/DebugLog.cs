using System;
using System.Linq;
using MelonLoader;
using Entanglement.Network;
using Entanglement.Representation;
using UnityEngine.SceneManagement;

namespace Entanglement
{
    /// <summary>
    /// The detailed-logging mode, saved in the EntanglementDebug preferences category. On, it turns on
    /// EntangleLogger.verbose, the NPC tracing, the boss trace and the scene event trace - the same as
    /// the Representation Test, but without the dummy.
    /// </summary>
    public static class DebugLog
    {
        private static MelonPreferences_Category category;
        /// <summary>The saved setting itself; created on first use.</summary>
        private static MelonPreferences_Entry<bool> saved;

        private static bool Saved
        {
            get
            {
                try
                {
                    // Created lazily on first read. If creation throws, saved stays null, the
                    // setting reads as false, and the next read tries again.
                    if (saved == null)
                    {
                        category = MelonPreferences.CreateCategory("EntanglementDebug");
                        saved = category.CreateEntry("debugLog", false, null,
                            "Detailed Entanglement logging, the same as the Representation Test's, without the dummy");
                    }
                    return saved.Value;
                }
                catch { return false; }
            }
        }

        /// <summary>Whether the saved detailed-logging setting is on.</summary>
        public static bool On => Saved;

        /// <summary>Turn the debug layer on if the setting asks for it - called at startup.</summary>
        public static void Initialize()
        {
            Apply();
            // Read after Apply, so the notice appears only for the saved setting, not when the
            // Representation Test alone turned tracing on.
            if (On)
                EntangleLogger.Log("[Debug] Debug log is on (Settings > Debug to turn it off).",
                    ConsoleColor.DarkYellow);
        }

        /// <summary>
        /// Flip the saved setting and apply it right away. While the Representation Test is running
        /// the debug layer stays on regardless, and turning the setting off says so.
        /// </summary>
        public static void Toggle()
        {
            // Reading Saved first creates the entry, so it exists before it is written. If
            // creation failed, saved is still null, the write throws, and the catch below reports
            // it.
            bool now = !Saved;
            try
            {
                saved.Value = now;
                MelonPreferences.Save();
            }
            catch (Exception ex)
            {
                EntangleLogger.Warn("[Debug] Could not save the debug log setting: " + ex.Message);
            }
            // Runs even when saving failed, so the flags follow the setting as stored rather than
            // the requested value.
            Apply();
            if (now)
            {
                EntangleLogger.Log("[Debug] Debug log on.", ConsoleColor.DarkYellow);
                EntangleLogger.Log("[Debug] " + Snapshot(), ConsoleColor.DarkYellow);
            }
            else
            {
                EntangleLogger.Log("[Debug] Debug log off" + (PlayerRepresentation.RepresentationTestActive
                    ? " (the Representation Test keeps it on until it is stopped)."
                    : "."), ConsoleColor.DarkYellow);
            }
        }

        /// <summary>
        /// Drive the verbose EntangleLogger and the NPC, boss and scene event tracing from the setting
        /// OR'd with the Representation Test.
        /// </summary>
        public static void Apply()
        {
            // Turning the setting off leaves everything on while the test runs.
            bool verbose = Saved || PlayerRepresentation.RepresentationTestActive;
            EntangleLogger.verbose = verbose;
            // Each flag has its own try, so one failure doesn't stop the others being set.
            try { Entanglement.Objects.NpcTrace.enabled = verbose; } catch { }
            try { Entanglement.Objects.BossClawSync.traceEnabled = verbose; } catch { }
            try { Entanglement.Objects.SceneEventSync.traceEnabled = verbose; } catch { }
        }

        /// <summary>
        /// One line for the top of a bug report - mod version; lobby role and player count; scene;
        /// effective slow-mo mode; dynamic object counts; Discord status. Plumbing only - no player
        /// names, no message content. Safe to call anytime; never throws.
        /// </summary>
        public static string Snapshot()
        {
            try
            {
                // Outside a lobby, isServer is never read.
                string role = !SteamIntegration.hasLobby ? "no lobby"
                    : Node.isServer ? "host" : "client";
                string scene;
                // A scene lookup failure shows "?" instead of losing the whole line.
                try { scene = SceneManager.GetActiveScene().name; } catch { scene = "?"; }
                return "Entanglement " + EntanglementMod.VersionString
                    + " (build " + EntanglementVersion.BuildTag + "), " + role
                    + ", " + PlayerRepresentation.representations.Count + " other player(s), scene " + scene
                    + ", slow-mo " + SlowMoSync.Mode
                    + ", holstered items pinned " + Entanglement.Objects.HolsterSync.PinnedCount
                    + ", buttons held for others " + Entanglement.Patching.ButtonTogglePatch.RemoteHeldCount
                    + ", gun slides shown for others " + Entanglement.Patching.GunSlideSync.MirrorCount
                    + ", Discord " + (DiscordInvite.Connected ? "connected" : "not connected")
                    + (DiscordInvite.RivalApp != null ? " (" + DiscordInvite.RivalApp + " running)" : "")
                    + ". " + NetStats.StateLine();
            }
            catch (Exception ex)
            {
                // Keeps the never-throws promise: any failure returns this text in place of the
                // snapshot.
                return "snapshot unavailable: " + ex.Message;
            }
        }
    }
}
