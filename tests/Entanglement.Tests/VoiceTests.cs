using System;
using System.IO;
using System.Linq;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Representation;
using Entanglement.Voice;
using MelonLoader;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Entanglement.Tests
{
    public class VoiceTests
    {
        private static AudioSource Heard(PlayerRepresentation rep)
        {
            return rep.repRoot.GetComponentInChildren<AudioSource>();
        }

        [Fact]
        public void BobsVoiceIsPlayedFromHisRepAsHeSpokeIt()
        {
            TestGame.Hosting();
            // 20 s of a ramp: each sample one more than the one before.
            string file = TestGame.NewDir() + ".pcm";
            // 20 × 11025 samples, each written as the bytes BitConverter gives for a short. Past
            // 32767 the cast wraps to -32768, and the check below wraps the same way.
            File.WriteAllBytes(file, Enumerable.Range(0, 20 * 11025).SelectMany(i => BitConverter.GetBytes((short)i)).ToArray());
            PlayerRepresentation rep = null;
            using (TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString(), "--voice", file))
                Assert.True(TestGame.RunUntil(() => PlayerRepresentation.representations.TryGetValue(1002, out rep)
                    && Heard(rep)?.played.Count > 2000));
            File.Delete(file);
            var heard = Heard(rep).played;
            // Recovers the first sample from its float by scaling by 32768; for example, 0.5f
            // gives 16384.
            short first = (short)(heard[0] * 32768);
            // Each played sample must be exactly the next ramp value over 32768, so any dropped,
            // repeated or altered sample fails.
            for (int i = 0; i < heard.Count; i++)
                Assert.Equal((short)(first + i) / 32768f, heard[i]);
        }

        // 1999 says 0.25, -0.5 from there; what was played of it.
        private static float[] Say(PlayerRepresentation rep, Vector3 at)
        {
            // All four pose points are put at one place, so the voice comes from there.
            rep.ApplyPose(new[] { at, at, at, at }, new[] { Quaternion.identity, Quaternion.identity, Quaternion.identity, Quaternion.identity });
            // Counts earlier samples first, so only those from this message are returned.
            int before = Heard(rep)?.played.Count ?? 0;
            // The payload starts with the sample rate SteamUser reports as optimal, followed by
            // the sample bytes.
            byte[] voice = BitConverter.GetBytes(SteamUser.GetVoiceOptimalSampleRate()).Concat(new byte[] { 0x00, 0x20, 0x00, 0xC0 }).ToArray();
            // Dispatched as if received from user 1999.
            NetworkMessageRegistry.Dispatch(NetworkMessage.CreateMessage(BuiltInMessageType.VoiceData,
                new VoiceDataMessageData { compressed = voice, count = voice.Length }).GetBytes(), 1999);
            // Gives an empty array when the rep has no AudioSource.
            return Heard(rep)?.played.Skip(before).ToArray() ?? new float[0];
        }

        [Fact]
        public void MutedOrOutOfRangeIsNotPlayedGlobalIgnoresRangeVolumeScalesAndMicOffStopsCapture()
        {
            TestGame.Hosting();
            TestGame.AdmitStandIn(1999);
            PlayerRepresentation rep = PlayerRepresentation.representations[1999];
            // near is 25 units ahead of the local head; far is 10 units beyond that.
            Vector3 near = PlayerScripts.playerHead.position + Vector3.forward * 25f, far = near + Vector3.forward * 10f;
            try
            {
                Assert.Equal(new[] { 0.25f, -0.5f }, Say(rep, near));
                VoiceManager.SetMuted(1999, true);
                Assert.Empty(Say(rep, near));
                VoiceManager.SetMuted(1999, false);
                // In proximity mode, the far speaker is not played.
                Assert.Empty(Say(rep, far));

                VoiceManager.mode = VoiceMode.Global;
                VoiceManager.outputVolume = 50;
                VoiceManager.ApplySettings();
                // Global mode plays the far speaker, and volume 50 halves the samples: 0.25
                // becomes 0.125.
                Assert.Equal(new[] { 0.125f, -0.25f }, Say(rep, far));
                // The volume change is written to MelonPreferences.cfg.
                Assert.Contains("outputVolume = 50", File.ReadAllText(Path.Combine(MelonUtils.UserDataDirectory, "MelonPreferences.cfg")));

                VoiceManager.micEnabled = false;
                // Lets the game run once so the mic setting takes effect before Steam is asked.
                TestGame.RunUntil(() => true);
                Assert.Equal(EVoiceResult.k_EVoiceResultNotRecording, SteamUser.GetAvailableVoice(out _));
            }
            finally
            {
                VoiceManager.micEnabled = true;
                VoiceManager.mode = VoiceMode.Proximity;
                VoiceManager.outputVolume = 100;
                Server.instance.DropUser(1999);
            }
        }
    }
}
