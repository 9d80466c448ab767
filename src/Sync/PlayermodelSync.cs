using System.Collections.Generic;
using System.IO;
using Entanglement.Compat.Playermodels;
using Entanglement.Network;
using Entanglement.Representation;

namespace Entanglement.Sync
{
    /// <summary>
    /// The other players' model files: asked for from the player who wears a model we lack, and
    /// put on everyone who wears it once it is here.
    /// </summary>
    public static class PlayermodelSync
    {
        /// <summary>
        /// The model file each player wears, by Steam id; empty for his own body.
        /// </summary>
        private static readonly Dictionary<long, string> wanted = new Dictionary<long, string>();
        private static readonly HashSet<string> requested = new HashSet<string>();

        public static void Want(long userId, string modelFileName)
        {
            wanted[userId] = modelFileName;
        }

        /// <summary>
        /// Asks fromPeer for the model file once, when we lack it.
        /// </summary>
        public static void RequestModelIfMissing(long userId, string modelFileName, long fromPeer)
        {
            string name = Path.GetFileName(modelFileName);
            if (!SyncPrefs.playermodelSyncEnabled.Value || SyncPrefs.IsUserBlocked(fromPeer)
                || File.Exists(Path.Combine(PlayermodelsPatch.playerModelsPath, name)) || !requested.Add(name))
                return;
            EntangleLogger.Log("[Sync] Asking " + SteamIntegration.GetUserName(fromPeer) + " for the player model " + name);
            FileTransferManager.Send(fromPeer, BuiltInMessageType.PlayermodelSyncRequest, new PlayermodelSyncRequestData { modelPath = name });
        }

        /// <summary>
        /// Sends the model file when we have it, or offers its Thunderstore package instead.
        /// </summary>
        public static void OnModelRequested(long sender, string modelPath)
        {
            string path = Path.Combine(PlayermodelsPatch.playerModelsPath, Path.GetFileName(modelPath));
            if (SyncPrefs.playermodelSyncEnabled.Value && !SyncPrefs.IsUserBlocked(sender) && File.Exists(path)
                && !Thunderstore.TryOfferFile(sender, path, FileTransferCategory.Playermodel, ""))
                FileTransferManager.SendFile(sender, path, FileTransferCategory.Playermodel);
        }

        /// <summary>
        /// The model may be asked for again.
        /// </summary>
        public static void ClearRequested(string fileName)
        {
            requested.Remove(fileName);
        }

        internal static void OnFileDone(FileTransfer transfer, string path)
        {
            ClearRequested(transfer.fileName);
            if (path == null)
                return;
            foreach (KeyValuePair<long, string> want in wanted)
                if (want.Value == transfer.fileName && PlayerRepresentation.representations.TryGetValue(want.Key, out PlayerRepresentation rep))
                    PlayerSkinLoader.ApplyPlayermodel(rep, path);
        }
    }
}
