using System;
using System.Collections.Generic;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Representation;
using MelonLoader;
using Steamworks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Entanglement.Voice
{
    /// <summary>
    /// Voice chat: while the mic is on, the voice Steam captures goes to the other players; theirs is
    /// played from their reps.
    /// </summary>
    public static class VoiceManager
    {
        private static readonly MelonPreferences_Category prefs = MelonPreferences.CreateCategory("EntanglementVoice");
        private static readonly MelonPreferences_Entry<bool> micPref = prefs.CreateEntry("micEnabled", true);
        private static readonly MelonPreferences_Entry<VoiceMode> modePref = prefs.CreateEntry("mode", VoiceMode.Proximity);
        private static readonly MelonPreferences_Entry<int> rangePref = prefs.CreateEntry("proximityRange", 30);
        private static readonly MelonPreferences_Entry<int> volumePref = prefs.CreateEntry("outputVolume", 100);

        /// <summary>
        /// Read every frame: the menu's mic toggle does not call ApplySettings.
        /// </summary>
        public static bool micEnabled = micPref.Value;
        public static VoiceMode mode = modePref.Value;
        /// <summary>
        /// Metres from our head beyond which a voice is not heard in Proximity mode.
        /// </summary>
        public static int proximityRange = rangePref.Value;
        /// <summary>
        /// Percent, 0 to 200; past 100 the samples are amplified, as a source's volume stops at 1.
        /// </summary>
        public static int outputVolume = volumePref.Value;

        private static readonly HashSet<long> muted = new HashSet<long>();
        private static bool recording;
        private static byte[] captured = new byte[1024];
        private static byte[] compressed = new byte[1024];
        // Room for half a second at 22 kHz, as Steam asks of this buffer.
        private static byte[] decompressed = new byte[22050];

        /// <summary>
        /// Saves the settings; voices are played by them from the next one on.
        /// </summary>
        public static void ApplySettings()
        {
            micPref.Value = micEnabled;
            modePref.Value = mode;
            rangePref.Value = proximityRange;
            volumePref.Value = outputVolume;
            MelonPreferences.Save();
        }

        public static bool IsMuted(long userId)
        {
            return muted.Contains(userId);
        }

        /// <summary>
        /// A muted player is not played here; his voice still goes to the others.
        /// </summary>
        public static void SetMuted(long userId, bool mute)
        {
            if (mute)
                muted.Add(userId);
            else
                muted.Remove(userId);
        }

        /// <summary>
        /// Every frame: follows the mic toggle and sends what Steam captured since the last frame.
        /// </summary>
        public static void Tick()
        {
            if (micEnabled != recording)
            {
                recording = micEnabled;
                if (recording)
                    SteamUser.StartVoiceRecording();
                else
                    SteamUser.StopVoiceRecording();
                ApplySettings();
            }
            if (!recording || SteamUser.GetAvailableVoice(out uint available) != EVoiceResult.k_EVoiceResultOK)
                return;
            if (available > captured.Length)
                captured = new byte[available];
            if (SteamUser.GetVoice(true, captured, (uint)captured.Length, out uint written) == EVoiceResult.k_EVoiceResultOK && written > 0)
                VoiceDataMessageHandler.SendVoice(captured, (int)written);
        }

        /// <summary>
        /// Plays a player's compressed voice from his rep at the set volume: not while he is muted,
        /// and in Proximity mode not beyond the range from our head.
        /// </summary>
        public static void ReceiveVoice(long speaker, byte[] buf, int offset, int count)
        {
            if (muted.Contains(speaker) || !PlayerRepresentation.representations.TryGetValue(speaker, out PlayerRepresentation rep))
                return;
            Vector3 mouth = rep.repTransforms[0].position;
            if (mode == VoiceMode.Proximity && (!PlayerScripts.playerHead || Vector3.Distance(mouth, PlayerScripts.playerHead.position) > proximityRange))
                return;

            if (count > compressed.Length)
                compressed = new byte[count];
            Buffer.BlockCopy(buf, offset, compressed, 0, count);
            uint rate = SteamUser.GetVoiceOptimalSampleRate();
            EVoiceResult result = SteamUser.DecompressVoice(compressed, (uint)count, decompressed, (uint)decompressed.Length, out uint written, rate);
            if (result == EVoiceResult.k_EVoiceResultBufferTooSmall)
            {
                decompressed = new byte[written];
                result = SteamUser.DecompressVoice(compressed, (uint)count, decompressed, (uint)decompressed.Length, out written, rate);
            }
            int samples = (int)written / 2;
            if (result != EVoiceResult.k_EVoiceResultOK || samples == 0)
                return;

            float gain = outputVolume / 100f;
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
                data[i] = Mathf.Clamp(BitConverter.ToInt16(decompressed, i * 2) / 32768f * gain, -1f, 1f);
            AudioClip clip = AudioClip.Create("Voice." + speaker, samples, 1, (int)rate, false);
            clip.SetData(data, 0);

            AudioSource source = Source(rep);
            source.transform.position = mouth;
            source.spatialBlend = mode == VoiceMode.Proximity ? 1f : 0f;
            source.maxDistance = proximityRange;
            source.PlayOneShot(clip);
            Object.Destroy(clip, clip.length);
        }

        /// <summary>
        /// On the rep's root, which stays active while the body is parked: a dead or loading player
        /// can still be heard.
        /// </summary>
        private static AudioSource Source(PlayerRepresentation rep)
        {
            Transform voice = rep.repRoot.Find("Voice");
            if (voice)
                return voice.GetComponent<AudioSource>();
            var source = new GameObject("Voice").AddComponent<AudioSource>();
            source.transform.SetParent(rep.repRoot, false);
            // Fades to nothing at the range, where Proximity mode stops playing.
            source.rolloffMode = AudioRolloffMode.Linear;
            return source;
        }
    }
}
