using System;
using System.Collections.Generic;
using System.IO;
using Entanglement.Data;
using Entanglement.Network;
using MelonLoader;
using ModThatIsNotMod;
using UnityEngine;

namespace Entanglement.Sync
{
    /// <summary>
    /// Custom items a player lacks: asked for by title from the player who has the item, who sends
    /// its file; once the file is in UserData/CustomItems it is loaded and the spawns that waited
    /// for it go on.
    /// </summary>
    public static class CustomItemSync
    {
        public static readonly string itemsPath = Path.Combine(MelonUtils.UserDataDirectory, "CustomItems");

        /// <summary>
        /// The spawns waiting for each title asked for and not yet answered.
        /// </summary>
        private static readonly Dictionary<string, List<Action>> waiting = new Dictionary<string, List<Action>>();
        /// <summary>
        /// The title each announced file brings, by file name.
        /// </summary>
        private static readonly Dictionary<string, string> incomingTitles = new Dictionary<string, string>();

        /// <summary>
        /// A host spawn of an item this client lacks: the host is asked for it.
        /// </summary>
        public static void RequestItemForPoolSpawn(string title, Vector3 position, Quaternion rotation, ushort id, byte rbCount)
        {
            Request(SteamIntegration.lobbyOwnerId, title, () => MelonCoroutines.Start(SpawnClientMessageHandler.RegisterAndSpawn(title, position, rotation, id, rbCount)));
        }

        /// <summary>
        /// A client asked the host to spawn an item the host lacks: that client is asked for it.
        /// </summary>
        public static void RequestItemForHostSpawn(long requester, string title, SimplifiedTransform transform)
        {
            Request(requester, title, () => MelonCoroutines.Start(SpawnRequestMessageHandler.RegisterAndSpawn(title, transform)));
        }

        /// <summary>
        /// Sends the file that adds the item of that title, or offers its Thunderstore package
        /// instead, or says there is none to send.
        /// </summary>
        public static void OnItemRequested(long sender, string title)
        {
            string path = SyncPrefs.itemSyncEnabled.Value && !SyncPrefs.IsUserBlocked(sender) ? CustomItems.GetItemFile(title) : null;
            if (path == null)
            {
                FileTransferManager.Send(sender, BuiltInMessageType.ItemSyncUnavailable, new ItemSyncUnavailableData { title = title });
                return;
            }
            FileTransferManager.Send(sender, BuiltInMessageType.ItemSyncFileIncoming, new ItemSyncFileIncomingData { title = title, fileName = Path.GetFileName(path) });
            if (!Thunderstore.TryOfferFile(sender, path, FileTransferCategory.CustomItem, title))
                FileTransferManager.SendFile(sender, path, FileTransferCategory.CustomItem);
        }

        public static void OnItemUnavailable(long sender, string title)
        {
            EntangleLogger.Log("[Sync] " + SteamIntegration.GetUserName(sender) + " can't send the custom item " + title);
            ClearRequested(title);
        }

        /// <summary>
        /// The file that is about to come brings the title asked for.
        /// </summary>
        public static void OnFileIncoming(long sender, string title, string fileName)
        {
            if (waiting.ContainsKey(title))
                incomingTitles[fileName] = title;
        }

        /// <summary>
        /// Forgets what was asked for under that title or file name, and the spawns that waited.
        /// </summary>
        public static void ClearRequested(string titleOrFileName)
        {
            if (incomingTitles.TryGetValue(titleOrFileName, out string title))
            {
                incomingTitles.Remove(titleOrFileName);
                titleOrFileName = title;
            }
            waiting.Remove(titleOrFileName);
        }

        internal static void OnFileDone(FileTransfer transfer, string path)
        {
            List<Action> spawns = null;
            if (incomingTitles.TryGetValue(transfer.fileName, out string title))
                waiting.TryGetValue(title, out spawns);
            ClearRequested(transfer.fileName);
            if (path == null)
                return;
            CustomItems.LoadItemsFromFile(path);
            if (spawns != null)
                foreach (Action spawn in spawns)
                    spawn();
        }

        private static void Request(long peer, string title, Action spawn)
        {
            if (!SyncPrefs.itemSyncEnabled.Value || SyncPrefs.IsUserBlocked(peer))
                return;
            if (waiting.TryGetValue(title, out List<Action> spawns))
            {
                spawns.Add(spawn);
                return;
            }
            waiting[title] = new List<Action> { spawn };
            EntangleLogger.Log("[Sync] Asking " + SteamIntegration.GetUserName(peer) + " for the custom item " + title);
            FileTransferManager.Send(peer, BuiltInMessageType.ItemSyncRequest, new ItemSyncRequestData { title = title });
        }
    }
}
