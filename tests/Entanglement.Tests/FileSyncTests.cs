/*
 * Tests for file sync: whole transfers between two player processes for player models and custom
 * items, and direct feeding of transfer messages as if from Bob (1002). The tests cover the
 * consent queue, the size limit, the block list and the hash check. Sync preferences are global,
 * so each test sets them and puts them back afterwards.
 */
using System;
using System.IO;
using Entanglement.Compat.CustomMaps;
using Entanglement.Compat.Playermodels;
using Entanglement.Network;
using Entanglement.Sync;
using PlayerModels;
using Xunit;

namespace Entanglement.Tests
{
    public class FileSyncTests
    {
        [Fact]
        public void BobGetsAlicesPlayerModelByteForByteAndPutsItOnHerRep()
        {
            TestGame.Hosting();
            var model = new byte[100000];
            // A fixed seed makes the 100000-byte model the same bytes on every run.
            new Random(1).NextBytes(model);
            Directory.CreateDirectory(PlayermodelsPatch.playerModelsPath);
            string path = Path.Combine(PlayermodelsPatch.playerModelsPath, "Alice.body");
            File.WriteAllBytes(path, model);
            PlayerModelLoader.LoadPlayermodel(path);

            string bobDir = TestGame.NewDir();
            Directory.CreateDirectory(Path.Combine(bobDir, "UserData"));
            // Bob's own config turns off download consent, so his process takes the model without
            // a prompt.
            File.WriteAllText(Path.Combine(bobDir, "UserData", "MelonPreferences.cfg"), "[EntanglementSync]\nrequireDownloadConsent = false\n");
            try
            {
                using (var bob = TestGame.StartPlayer("1002", "Bob", "--dir", bobDir, "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString()))
                {
                    Assert.True(TestGame.RunUntil(() => bob.Printed("[Playermodels] Alice wears Alice.body")));
                    // The copy under Bob's UserData/PlayerModels must equal Alice's file byte for
                    // byte.
                    Assert.Equal(model, File.ReadAllBytes(Path.Combine(bobDir, "UserData", "PlayerModels", "Alice.body")));
                }
            }
            finally
            {
                // This clears the last loaded model so later tests do not start with Alice wearing
                // it.
                PlayermodelsPatch.lastLoadedPath = null;
            }
        }

        [Fact]
        public void AnItemBobSpawnsThatAliceLacksIsFetchedFromHimLoadedAndSpawned()
        {
            TestGame.Hosting();
            var item = new byte[30000];
            new Random(2).NextBytes(item);
            string bobDir = TestGame.NewDir();
            Directory.CreateDirectory(Path.Combine(bobDir, "UserData", "CustomItems"));
            File.WriteAllBytes(Path.Combine(bobDir, "UserData", "CustomItems", "Crate9.melon"), item);
            SyncPrefs.requireDownloadConsent.Value = false;
            try
            {
                using (var bob = TestGame.StartPlayer("1002", "Bob", "--dir", bobDir, "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString()))
                {
                    Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002)));
                    // This goes through the registry as if Bob asked to spawn Crate9, an item only
                    // he has.
                    Dispatch(BuiltInMessageType.SpawnRequest, new SpawnRequestMessageData
                    {
                        title = "Crate9",
                        transform = new Data.SimplifiedTransform(new UnityEngine.Vector3(1f, 1f, 1f), UnityEngine.Quaternion.identity)
                    });
                    Assert.True(TestGame.RunUntil(() => UnityEngine.GameObject.Find("Crate9(Clone)") != null));
                    // The fetched item is written under this side's CustomItems folder before it
                    // is spawned.
                    Assert.Equal(item, File.ReadAllBytes(Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, "CustomItems", "Crate9.melon")));
                }
            }
            finally
            {
                SyncPrefs.requireDownloadConsent.Value = true;
            }
        }

        /// <summary>
        /// This sends a whole transfer from Bob: a begin with the size and name, one chunk holding
        /// every byte, and an end carrying the hash to check.
        /// </summary>
        private static void FromBob(ushort id, string name, byte[] bytes, ulong hash)
        {
            Dispatch(BuiltInMessageType.FileTransferBegin, new FileTransferBeginData { transferId = id, category = FileTransferCategory.CustomMap, totalBytes = bytes.Length, fileName = name });
            Dispatch(BuiltInMessageType.FileTransferChunk, new FileTransferChunkData { transferId = id, chunk = bytes });
            Dispatch(BuiltInMessageType.FileTransferEnd, new FileTransferEndData { transferId = id, hash = hash });
        }

        private static void Dispatch(byte type, NetworkMessageData data)
        {
            NetworkMessageRegistry.Dispatch(NetworkMessage.CreateMessage(type, data).GetBytes(), 1002);
        }

        /// <summary>
        /// This is 64-bit FNV-1a with its standard offset basis and prime, the hash the end message
        /// is checked against.
        /// </summary>
        private static ulong Fnv1a(byte[] bytes)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in bytes) hash = (hash ^ b) * 1099511628211UL;
            return hash;
        }

        /// <summary>
        /// A file counts as landed only if it exists in the custom maps folder.
        /// </summary>
        private static bool Landed(string name) => File.Exists(Path.Combine(CustomMapsPatch.customMapsPath, name));

        [Fact]
        public void WithConsentAskedAFileWaitsUntilAcceptedAndADeniedOneIsDropped()
        {
            _ = TestGame.Host;
            byte[] map = { 1, 2, 3, 4, 5 };
            SyncPrefs.requireDownloadConsent.Value = true;
            FromBob(501, "Waits.bcm", map, Fnv1a(map));
            FromBob(502, "Denied.bcm", map, Fnv1a(map));
            // Both transfers wait for consent, listed in the order they arrived.
            Assert.Equal(new[] { "Waits.bcm", "Denied.bcm" }, FileTransferManager.GetPendingConsentTransfers().ConvertAll(t => t.fileName));
            Assert.False(Landed("Waits.bcm"));

            FileTransferManager.AcceptPending(1002, 501);
            FileTransferManager.DenyPending(1002, 502);
            // Accepting writes the held bytes straight away; denying leaves no file.
            Assert.Equal(map, File.ReadAllBytes(Path.Combine(CustomMapsPatch.customMapsPath, "Waits.bcm")));
            Assert.False(Landed("Denied.bcm"));
            Assert.False(FileTransferManager.HasPendingConsent || FileTransferManager.HasActiveDownloads);
        }

        [Fact]
        public void FilesPastTheLimitOrFromABlockedUserAreRefusedAndACorruptedOneNeverBecomesAFile()
        {
            _ = TestGame.Host;
            SyncPrefs.requireDownloadConsent.Value = false;
            var big = new byte[2048];
            // A 1 KB limit is below the 2048-byte file, so Big.bcm is refused.
            SyncPrefs.maxSyncSizeKB.Value = 1;
            FromBob(511, "Big.bcm", big, Fnv1a(big));
            // The limit is set in KB, so this allows 100 MB for the next transfers.
            SyncPrefs.maxSyncSizeKB.Value = 100 * 1024;
            // The block list is comma-separated and tolerates spaces; 1002 is on it.
            SyncPrefs.blockedUsers.Value = "1003, 1002";
            FromBob(512, "Blocked.bcm", big, Fnv1a(big));
            SyncPrefs.blockedUsers.Value = "";
            byte[] corrupted = (byte[])big.Clone();
            // Flipping one bit at index 100 while sending the hash of the original makes the end
            // check fail.
            corrupted[100] ^= 1;
            FromBob(513, "Corrupted.bcm", corrupted, Fnv1a(big));

            Assert.False(Landed("Big.bcm") || Landed("Blocked.bcm") || Landed("Corrupted.bcm"));
            // No refused transfer is left waiting for consent or half downloaded.
            Assert.False(FileTransferManager.HasPendingConsent || FileTransferManager.HasActiveDownloads);
            SyncPrefs.requireDownloadConsent.Value = true;
        }
    }
}
