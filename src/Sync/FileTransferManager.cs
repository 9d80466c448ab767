using System;
using System.Collections.Generic;
using System.IO;
using Entanglement.Compat.CustomMaps;
using Entanglement.Compat.Playermodels;
using Entanglement.Network;
using Entanglement.UI;
using UnityEngine;

namespace Entanglement.Sync
{
    /// <summary>
    /// Files sent between players: a Begin, the file in chunks, and an End with the file's FNV-1a
    /// hash. A received file is written to a temporary file, which becomes the real one in its
    /// kind's folder only when the hash matches and, while consent is asked, once it is accepted.
    /// </summary>
    public static class FileTransferManager
    {
        private const int ChunkSize = 16 * 1024;
        // Eight chunks every 20 ms, about 6 MB/s.
        private const int ChunksPerSend = 8;
        private const float SendInterval = 0.02f;
        /// <summary>
        /// A download that hears nothing for this long is dropped.
        /// </summary>
        private const float IdleTimeout = 30f;
        private const ulong FnvPrime = 1099511628211UL;

        private static readonly List<FileTransfer> outgoing = new List<FileTransfer>();
        private static readonly List<FileTransfer> incoming = new List<FileTransfer>();
        /// <summary>
        /// The incoming transfers waiting for the player's answer, in the order they came; they
        /// go on arriving meanwhile.
        /// </summary>
        private static readonly List<FileTransfer> pendingConsent = new List<FileTransfer>();
        private static ushort nextId;

        /// <summary>
        /// Downloads waiting for the player to accept or decline them.
        /// </summary>
        public static bool HasPendingConsent => pendingConsent.Count > 0;

        /// <summary>
        /// Accepted downloads still arriving.
        /// </summary>
        public static bool HasActiveDownloads => Active().Count > 0;

        public static List<FileTransfer> GetPendingConsentTransfers()
        {
            return new List<FileTransfer>(pendingConsent);
        }

        public static FileTransfer LargestPendingConsent()
        {
            return Largest(pendingConsent);
        }

        public static FileTransfer LargestActiveDownload()
        {
            return Largest(Active());
        }

        /// <summary>
        /// The share of the active downloads' bytes that has arrived, from 0 to 1.
        /// </summary>
        public static float TotalDownloadProgress()
        {
            long received = 0, total = 0;
            foreach (FileTransfer transfer in Active())
            {
                received += transfer.receivedBytes;
                total += transfer.totalBytes;
            }
            return total > 0 ? (float)received / total : 0f;
        }

        /// <summary>
        /// The download goes on, and becomes its file once it has all come and the hash matches.
        /// </summary>
        public static void AcceptPending(long peer, ushort id)
        {
            FileTransfer transfer = pendingConsent.Find(t => t.peer == peer && t.id == id);
            if (transfer == null)
                return;
            pendingConsent.Remove(transfer);
            // The time it waited for the answer is not silence from the sender.
            transfer.lastActivity = Time.realtimeSinceStartup;
            TryFinish(transfer);
        }

        /// <summary>
        /// The download is dropped with what came of it.
        /// </summary>
        public static void DenyPending(long peer, ushort id)
        {
            FileTransfer transfer = pendingConsent.Find(t => t.peer == peer && t.id == id);
            if (transfer != null)
                Fail(transfer, "declined");
        }

        public static void AcceptAllPending()
        {
            foreach (FileTransfer transfer in pendingConsent.ToArray())
                AcceptPending(transfer.peer, transfer.id);
        }

        /// <summary>
        /// Starts sending the file to the peer; Tick sends the chunks.
        /// </summary>
        internal static void SendFile(long peer, string path, FileTransferCategory category)
        {
            var info = new FileInfo(path);
            var transfer = new FileTransfer
            {
                id = nextId++,
                peer = peer,
                category = category,
                fileName = info.Name,
                totalBytes = info.Length,
                outgoing = true,
                sourceStream = info.OpenRead(),
                sendReadyTime = Time.realtimeSinceStartup
            };
            Send(peer, BuiltInMessageType.FileTransferBegin, new FileTransferBeginData
            {
                transferId = transfer.id,
                category = category,
                totalBytes = transfer.totalBytes,
                fileName = transfer.fileName
            });
            outgoing.Add(transfer);
            EntangleLogger.Log("[Sync] Sending " + transfer.fileName + " (" + transfer.totalBytes + " bytes) to " + SteamIntegration.GetUserName(peer));
        }

        /// <summary>
        /// Every frame: sends the next chunks, and drops downloads that have gone quiet.
        /// </summary>
        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            foreach (FileTransfer transfer in outgoing.ToArray())
            {
                if (now < transfer.sendReadyTime)
                    continue;
                transfer.sendReadyTime = now + SendInterval;
                for (int i = 0; i < ChunksPerSend && transfer.sentBytes < transfer.totalBytes; i++)
                {
                    byte[] chunk = new byte[Math.Min(ChunkSize, transfer.totalBytes - transfer.sentBytes)];
                    int read = transfer.sourceStream.Read(chunk, 0, chunk.Length);
                    // A file that shrank while being sent ends here, short, and is refused.
                    if (read < chunk.Length)
                    {
                        Array.Resize(ref chunk, read);
                        transfer.totalBytes = transfer.sentBytes + read;
                    }
                    transfer.rollingHash = Hash(transfer.rollingHash, chunk);
                    transfer.sentBytes += read;
                    Send(transfer.peer, BuiltInMessageType.FileTransferChunk, new FileTransferChunkData { transferId = transfer.id, chunk = chunk });
                }
                if (transfer.sentBytes < transfer.totalBytes)
                    continue;
                Send(transfer.peer, BuiltInMessageType.FileTransferEnd, new FileTransferEndData { transferId = transfer.id, hash = transfer.rollingHash });
                transfer.CloseStreams();
                outgoing.Remove(transfer);
            }

            foreach (FileTransfer transfer in incoming.ToArray())
                if (!(transfer.bytesComplete && transfer.hashReceived) && now - transfer.lastActivity > IdleTimeout)
                    Fail(transfer, "nothing came for " + IdleTimeout + " seconds");
        }

        /// <summary>
        /// A file is announced: taken unless its kind is turned off, its name is not a plain file
        /// name, its sender is blocked or it is past the size limit.
        /// </summary>
        public static void OnBeginReceived(long sender, FileTransferBeginData data)
        {
            FileTransfer old = Find(sender, data.transferId);
            if (old != null)
                Fail(old, "its id was used again");

            string folder = Folder(data.category);
            string refused = null;
            if (folder == null || string.IsNullOrEmpty(data.fileName) || Path.GetFileName(data.fileName) != data.fileName)
                refused = "files of that kind or name are not taken";
            else if (SyncPrefs.IsUserBlocked(sender))
                refused = "the sender is blocked";
            else if (data.totalBytes < 0 || data.totalBytes > SyncPrefs.maxSyncSizeKB.Value * 1024L)
                refused = "it is past the size limit of " + SyncPrefs.maxSyncSizeKB.Value + " KB";
            string user = SteamIntegration.GetUserName(sender);
            if (refused != null)
            {
                EntangleLogger.Warn("[Sync] Refused " + data.fileName + " from " + user + ": " + refused);
                return;
            }

            var transfer = new FileTransfer
            {
                id = data.transferId,
                peer = sender,
                category = data.category,
                fileName = data.fileName,
                totalBytes = data.totalBytes,
                tempPath = Path.GetTempFileName(),
                bytesComplete = data.totalBytes == 0,
                lastActivity = Time.realtimeSinceStartup
            };
            transfer.writeStream = new FileStream(transfer.tempPath, FileMode.Create);
            incoming.Add(transfer);
            EntangleLogger.Log("[Sync] Receiving " + data.fileName + " (" + data.totalBytes + " bytes) from " + user);
            if (SyncPrefs.requireDownloadConsent.Value)
            {
                pendingConsent.Add(transfer);
                GameNotify.Show(user + " sends " + data.fileName + ": accept it under Downloads.", 6f);
            }
        }

        public static void OnChunkReceived(long sender, FileTransferChunkData data)
        {
            FileTransfer transfer = Find(sender, data.transferId);
            if (transfer == null || data.chunk.Length == 0)
                return;
            if (transfer.receivedBytes + data.chunk.Length > transfer.totalBytes)
            {
                Fail(transfer, "more came than was announced");
                return;
            }
            transfer.writeStream.Write(data.chunk, 0, data.chunk.Length);
            transfer.rollingHash = Hash(transfer.rollingHash, data.chunk);
            transfer.receivedBytes += data.chunk.Length;
            transfer.lastActivity = Time.realtimeSinceStartup;

            int quarter = (int)(transfer.receivedBytes * 4 / transfer.totalBytes);
            if (quarter > transfer.lastLoggedProgress)
            {
                transfer.lastLoggedProgress = quarter;
                EntangleLogger.Debug("[Sync] " + transfer.fileName + ": " + quarter * 25 + "%");
            }
            if (transfer.receivedBytes == transfer.totalBytes)
            {
                transfer.bytesComplete = true;
                transfer.CloseStreams();
                TryFinish(transfer);
            }
        }

        public static void OnEndReceived(long sender, ushort id, ulong hash)
        {
            FileTransfer transfer = Find(sender, id);
            if (transfer == null)
                return;
            transfer.expectedHash = hash;
            transfer.hashReceived = true;
            if (!transfer.bytesComplete)
                Fail(transfer, "it ended short");
            else
                TryFinish(transfer);
        }

        internal static void Send(long peer, byte type, NetworkMessageData data)
        {
            Node.activeNode?.SendMessage(peer, NetworkChannel.Reliable, NetworkMessage.CreateMessage(type, data).GetBytes());
        }

        /// <summary>
        /// The folder a received file of that kind goes to, or null when that kind is not taken.
        /// </summary>
        private static string Folder(FileTransferCategory category)
        {
            switch (category)
            {
                case FileTransferCategory.CustomItem:
                    return SyncPrefs.itemSyncEnabled.Value ? CustomItemSync.itemsPath : null;
                case FileTransferCategory.Playermodel:
                    return SyncPrefs.playermodelSyncEnabled.Value ? PlayermodelsPatch.playerModelsPath : null;
                case FileTransferCategory.CustomMap:
                    return SyncPrefs.mapSyncEnabled.Value ? CustomMapsPatch.customMapsPath : null;
                default:
                    return null;
            }
        }

        private static void TryFinish(FileTransfer transfer)
        {
            if (!transfer.bytesComplete || !transfer.hashReceived)
                return;
            if (transfer.rollingHash != transfer.expectedHash)
            {
                Fail(transfer, "it arrived corrupted");
                return;
            }
            if (pendingConsent.Contains(transfer))
                return;
            string folder = Folder(transfer.category);
            if (folder == null)
            {
                Fail(transfer, "files of that kind were turned off");
                return;
            }

            incoming.Remove(transfer);
            transfer.CloseStreams();
            string path = Path.Combine(folder, transfer.fileName);
            Directory.CreateDirectory(folder);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(transfer.tempPath, path);
            EntangleLogger.Log("[Sync] Received " + transfer.fileName + " into " + folder);
            Done(transfer, path);
        }

        private static void Fail(FileTransfer transfer, string reason)
        {
            incoming.Remove(transfer);
            pendingConsent.Remove(transfer);
            transfer.DiscardTemp();
            EntangleLogger.Warn("[Sync] Dropped " + transfer.fileName + " from " + SteamIntegration.GetUserName(transfer.peer) + ": " + reason);
            Done(transfer, null);
        }

        /// <summary>
        /// Hands a finished download to its kind: the installed file's path, or null when it failed.
        /// </summary>
        private static void Done(FileTransfer transfer, string path)
        {
            switch (transfer.category)
            {
                case FileTransferCategory.CustomItem:
                    CustomItemSync.OnFileDone(transfer, path);
                    break;
                case FileTransferCategory.Playermodel:
                    PlayermodelSync.OnFileDone(transfer, path);
                    break;
                case FileTransferCategory.CustomMap:
                    CustomMapSync.OnFileDone(transfer, path);
                    break;
            }
        }

        private static FileTransfer Find(long peer, ushort id)
        {
            return incoming.Find(t => t.peer == peer && t.id == id);
        }

        private static List<FileTransfer> Active()
        {
            return incoming.FindAll(t => !pendingConsent.Contains(t));
        }

        private static FileTransfer Largest(List<FileTransfer> transfers)
        {
            FileTransfer largest = null;
            foreach (FileTransfer transfer in transfers)
                if (largest == null || transfer.totalBytes > largest.totalBytes)
                    largest = transfer;
            return largest;
        }

        private static ulong Hash(ulong hash, byte[] bytes)
        {
            foreach (byte b in bytes)
                hash = (hash ^ b) * FnvPrime;
            return hash;
        }
    }
}
