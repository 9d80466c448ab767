using System.Collections.Generic;
using System.IO;
using Entanglement.Compat.CustomMaps;
using Entanglement.Network;
using Steamworks;

namespace Entanglement.Sync
{
    /// <summary>
    /// The host's custom map: published in the lobby data, and sent to a client that lacks it.
    /// </summary>
    public static class CustomMapSync
    {
        /// <summary>
        /// The lobby data key under which the host publishes its custom map's file name.
        /// </summary>
        public const string MapKey = "map";

        private static readonly HashSet<string> requested = new HashSet<string>();
        /// <summary>
        /// The lobby's map as last seen, so each map is asked for once.
        /// </summary>
        private static string lobbyMap;

        public static string LobbyMapFile(CSteamID lobby)
        {
            return SteamMatchmaking.GetLobbyData(lobby, MapKey);
        }

        public static bool HasLocalMap(string fileName)
        {
            return File.Exists(Path.Combine(CustomMapsPatch.customMapsPath, Path.GetFileName(fileName)));
        }

        /// <summary>
        /// Every frame: a client asks the host for the lobby's map when it changes to one it lacks.
        /// </summary>
        public static void Tick()
        {
            string map = SteamIntegration.hasLobby && !SteamIntegration.isHost ? LobbyMapFile(SteamIntegration.lobby) : null;
            if (map == lobbyMap)
                return;
            lobbyMap = map;
            if (string.IsNullOrEmpty(map) || HasLocalMap(map) || !SyncPrefs.mapSyncEnabled.Value
                || SyncPrefs.IsUserBlocked(SteamIntegration.lobbyOwnerId) || !requested.Add(map))
                return;
            EntangleLogger.Log("[Sync] Asking the host for the map " + map);
            DownloadGate.ExpectMap(map);
            FileTransferManager.Send(SteamIntegration.lobbyOwnerId, BuiltInMessageType.MapSyncRequest, new MapSyncRequestData { mapFileName = map });
        }

        /// <summary>
        /// Sends the map file when we have it, or offers its Thunderstore package instead.
        /// </summary>
        public static void OnMapRequested(long sender, string mapFileName)
        {
            string path = Path.Combine(CustomMapsPatch.customMapsPath, Path.GetFileName(mapFileName));
            if (SyncPrefs.mapSyncEnabled.Value && !SyncPrefs.IsUserBlocked(sender) && File.Exists(path)
                && !Thunderstore.TryOfferFile(sender, path, FileTransferCategory.CustomMap, ""))
                FileTransferManager.SendFile(sender, path, FileTransferCategory.CustomMap);
        }

        /// <summary>
        /// The map may be asked for again.
        /// </summary>
        public static void ClearRequested(string fileName)
        {
            requested.Remove(fileName);
        }

        internal static void OnFileDone(FileTransfer transfer, string path)
        {
            ClearRequested(transfer.fileName);
        }
    }
}
