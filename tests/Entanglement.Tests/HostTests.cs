/*
 * A single test starts the game host, runs ten frames, and checks that the mod instance, the mod
 * checksum, the Steamworks library and level 0 are all in place. The assembly attribute here turns
 * off parallel tests for the whole test project.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Entanglement;
using Entanglement.Data;
using Host;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Entanglement.Tests
{
    public class HostTests
    {
        [Fact]
        public void HostStartsTheModAndRunsALevel()
        {
            var host = TestGame.Host;
            string dir = MelonLoader.MelonUtils.GameDirectory;
            for (int i = 0; i < 10; i++) host.Frame();

            Assert.Same(host.Mod, EntanglementMod.Instance);
            // The checksum must match an MD5 taken directly from the DLL in the game's Mods
            // folder.
            byte[] md5 = MD5.HashData(File.ReadAllBytes(Path.Combine(dir, "Mods", "Entanglement.dll")));
            Assert.Equal(Convert.ToBase64String(md5), ChecksumTool.current.base64);
            Assert.True(File.Exists(Path.Combine(dir, "MelonLoader", "Managed", "Steamworks.NET.dll")));
            // After ten frames the active scene is level 0.
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
        }
    }
}
