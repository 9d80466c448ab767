/*
 * Sends and receives a user's player model choice as a network message and applies it locally.
 * CreateMessage packs the user id, a reply flag and the model file name; HandleMessage unpacks
 * them in the same order. It may answer the asker with this user's last loaded model, records the
 * wish, then clears, applies, defers or requests the model. A name is loaded only when it resolves
 * inside the player models folder and the file exists. A node with a server instance relays the
 * bytes onward.
 */
using Entanglement.Network;
using Entanglement.Network.Net;
using MelonLoader;
using System;
using System.IO;
using System.Text;

namespace Entanglement.Compat.Playermodels
{
    [NoAutoRegister]
    public class LoadCustomPlayerMessageHandler : NetworkMessageHandler<LoadCustomPlayerMessageData>
    {
        public override byte? MessageIndex => CompatMessageType.PlayerModel;

        public override NetworkMessage CreateMessage(LoadCustomPlayerMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            byte[] modelPathBytes = Encoding.UTF8.GetBytes(data.modelPath);

            // Layout: 8-byte user id in the machine's byte order, one flag byte, then UTF-8 path
            // bytes with no length prefix, so the path must stay last; "a.bin" gives 8 + 1 + 5 =
            // 14 bytes.
            message.messageData = new byte[1 + sizeof(long) + modelPathBytes.Length];
            int index = 0;

            byte[] userIdBytes = BitConverter.GetBytes(data.userId);
            for (int i = 0; i < sizeof(long); i++)
                message.messageData[index++] = userIdBytes[i];

            message.messageData[index++] = Convert.ToByte(data.requestCallback);

            for (int i = 0; i < modelPathBytes.Length; i++)
                message.messageData[index++] = modelPathBytes[i];

            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            int index = 0;
            long userId = BitConverter.ToInt64(message.messageData, index);
            index += sizeof(long);
            bool requestCallback = Convert.ToBoolean(message.messageData[index]);
            index += 1;

            if (requestCallback)
            {
                if (PlayermodelsPatch.lastLoadedPath != null)
                {
                    string fullPath = PlayermodelsPatch.lastLoadedPath;
                    // The reply leaves requestCallback at its default false, so the receiver skips
                    // the callback branch and sends nothing back.
                    LoadCustomPlayerMessageData data = new LoadCustomPlayerMessageData();
                    data.userId = Network.SteamIntegration.currentUserId;
                    // Only the file name travels; the receiver joins it to its own models folder
                    // further down.
                    data.modelPath = Path.GetFileName(fullPath);

                    Node.activeNode.SendMessage(userId, NetworkChannel.Reliable,
                        NetworkMessage.CreateMessage(CompatMessageType.PlayerModel, data).GetBytes());
                }
            }

            // Everything after the flag byte is the path; a 9-byte message yields an empty name
            // and takes the reset branch.
            int modelPathLength = message.messageData.Length - index;
            byte[] modelPathBytes = new byte[modelPathLength];
            for (int i = 0; i < modelPathLength; i++)
                modelPathBytes[i] = message.messageData[index++];

            string modelPath = Encoding.UTF8.GetString(modelPathBytes);

            // Record what this user wants, so files arriving later can be applied to them.
            Sync.PlayermodelSync.Want(userId, modelPath);

            // Whitespace-only names also reset; with no representation yet, nothing is cleared and
            // no retry is scheduled.
            if (string.IsNullOrWhiteSpace(modelPath))
            {
                // Reset to default
                if (Representation.PlayerRepresentation.representations.ContainsKey(userId))
                {
                    PlayerSkinLoader.ClearPlayermodel(Representation.PlayerRepresentation.representations[userId]);
                }
            }
            else
            {
                string fullPath = Path.Combine(PlayermodelsPatch.playerModelsPath, modelPath);
                // Path.Combine returns a rooted modelPath unchanged and keeps "..\" segments, so
                // the combined path must be resolved and checked.
                if (!IsInModelsFolder(fullPath))
                {
                    // Names that resolve outside the player models folder are not loaded.
                }
                else if (File.Exists(fullPath))
                {
                    if (Representation.PlayerRepresentation.representations.ContainsKey(userId))
                    {
                        PlayerSkinLoader.ApplyPlayermodel(Representation.PlayerRepresentation.representations[userId], fullPath);
                    }
                    else
                    {
                        // The representation does not exist yet; apply the model once it does.
                        MelonCoroutines.Start(RetryApplyModel(userId, fullPath));
                    }
                }
                else
                {
                    Sync.PlayermodelSync.RequestModelIfMissing(userId, modelPath, userId);
                }
            }

            // The received bytes go out unchanged to every client except the user id named in the
            // payload, which need not be the sender.
            if (Server.instance != null)
            {
                byte[] relayBytes = message.GetBytes();
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, relayBytes, userId);
            }
        }

        /// <summary>
        /// Whether the path resolves to a location inside the player models folder.
        /// </summary>
        private static bool IsInModelsFolder(string path)
        {
            string baseFolder = PlayermodelsPatch.playerModelsPath;
            // The trailing separator makes the prefix test stop at a folder boundary: with root
            // "C:\Models\", "C:\Models2\x" fails and "C:\Models\..\x.bin" resolves to "C:\x.bin"
            // and fails too; an empty base means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string candidate = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Waits up to 30 seconds for the user's representation to appear, then applies the
        /// model unless that representation already carries it.
        /// </summary>
        private static System.Collections.IEnumerator RetryApplyModel(long userId, string fullPath)
        {
            // REAL time, not Time.time, so the time scale cannot stretch the window.
            float until = UnityEngine.Time.realtimeSinceStartup + 30f;
            while (UnityEngine.Time.realtimeSinceStartup < until)
            {
                // Yielding null waits one frame, so each check, the first included, runs a frame
                // later.
                yield return null;

                if (Representation.PlayerRepresentation.representations.ContainsKey(userId))
                {
                    Representation.PlayerRepresentation rep = Representation.PlayerRepresentation.representations[userId];
                    // A null entry, or one already skinned with this exact path, is left alone;
                    // either way the loop ends.
                    if (rep != null && !(rep.isCustomSkinned && rep.currentSkinPath == fullPath))
                    {
                        PlayerSkinLoader.ApplyPlayermodel(rep, fullPath);
                    }
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// The three fields CreateMessage serializes; an empty modelPath tells receivers to reset that
    /// user's model.
    /// </summary>
    public class LoadCustomPlayerMessageData : NetworkMessageData
    {
        public long userId;
        public bool requestCallback;
        public string modelPath;
    }
}
