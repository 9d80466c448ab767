// Stand-in for the Steam client library (Steamworks.NET): start-up, the local user and friends.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Start-up, shut-down and callback pumping.
    /// </summary>
    public static class SteamAPI
    {
        /// <summary>
        /// Connects to the loopback backend (starting it in this process if none runs) and registers the user.
        /// </summary>
        public static bool Init()
        {
            return SteamClient.Init();
        }

        public static void Shutdown()
        {
            SteamClient.Shutdown();
        }

        /// <summary>
        /// Delivers queued callbacks and call results on the calling thread.
        /// </summary>
        public static void RunCallbacks()
        {
            SteamClient.RunCallbacks();
        }
    }

    /// <summary>
    /// The local user.
    /// </summary>
    public static partial class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            SteamClient.EnsureIdentity();
            return new CSteamID(SteamClient.UserId);
        }
    }

    /// <summary>
    /// Names, overlay and rich presence.
    /// </summary>
    public static class SteamFriends
    {
        private static readonly Dictionary<string, string> richPresence = new Dictionary<string, string>();

        public static string GetPersonaName()
        {
            SteamClient.EnsureIdentity();
            return SteamClient.Name;
        }

        /// <summary>
        /// Known for users online on the backend and for members of cached lobbies; otherwise "[unknown]".
        /// </summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            SteamClient.EnsureIdentity();
            return SteamClient.PersonaName(steamIDFriend.m_SteamID);
        }

        // There is no overlay: say on stdout what it would have shown.
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            Console.WriteLine("[Steam] Invite dialog for lobby " + steamIDLobby.m_SteamID);
        }

        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID)
        {
            Console.WriteLine("[Steam] Overlay " + pchDialog + " " + steamID.m_SteamID);
        }

        /// <summary>
        /// Kept in this process only; nobody else reads it.
        /// </summary>
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            lock (richPresence)
            {
                richPresence[pchKey ?? ""] = pchValue ?? "";
            }
            return true;
        }
    }
}
