// Stand-in for the Steam client library (Steamworks.NET): voice capture and its codec. The microphone is
// the file named by --voice on the command line: raw 16-bit mono little-endian samples at
// GetVoiceOptimalSampleRate(), no header; without it the microphone hears nothing. The "compressed" voice is
// lossless: the sample rate (4 bytes, little-endian) and then the samples as captured.
using System;
using System.Diagnostics;
using System.IO;

namespace Steamworks
{
    public static partial class SteamUser
    {
        private const uint SampleRate = 11025;
        private const int Header = 4;

        private static byte[] microphone;
        // Null while not recording.
        private static Stopwatch recording;
        private static int handedOut;

        /// <summary>
        /// The microphone file plays from its start.
        /// </summary>
        public static void StartVoiceRecording()
        {
            if (recording != null)
            {
                return;
            }
            string path = SteamClient.ArgAfter(Environment.GetCommandLineArgs(), "--voice");
            microphone ??= path != null && File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            recording = Stopwatch.StartNew();
            handedOut = 0;
        }

        public static void StopVoiceRecording()
        {
            recording = null;
        }

        public static uint GetVoiceOptimalSampleRate()
        {
            return SampleRate;
        }

        // Samples captured since recording started (in real time, up to the file's end) not handed out yet.
        private static int Pending()
        {
            long captured = Math.Min(microphone.Length / 2, (long)(recording.Elapsed.TotalSeconds * SampleRate));
            return (int)captured - handedOut;
        }

        public static EVoiceResult GetAvailableVoice(out uint pcbCompressed)
        {
            pcbCompressed = 0;
            if (recording == null)
            {
                return EVoiceResult.k_EVoiceResultNotRecording;
            }
            int pending = Pending();
            if (pending <= 0)
            {
                return EVoiceResult.k_EVoiceResultNoData;
            }
            pcbCompressed = (uint)(Header + pending * 2);
            return EVoiceResult.k_EVoiceResultOK;
        }

        /// <summary>
        /// Hands out as many of the pending samples as the buffer holds.
        /// </summary>
        public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
        {
            nBytesWritten = 0;
            if (recording == null)
            {
                return EVoiceResult.k_EVoiceResultNotRecording;
            }
            int pending = Pending();
            if (pending <= 0)
            {
                return EVoiceResult.k_EVoiceResultNoData;
            }
            int count = Math.Min(pending, ((int)Math.Min(cbDestBufferSize, (uint)pDestBuffer.Length) - Header) / 2);
            if (count <= 0)
            {
                return EVoiceResult.k_EVoiceResultBufferTooSmall;
            }
            BitConverter.GetBytes(SampleRate).CopyTo(pDestBuffer, 0);
            Buffer.BlockCopy(microphone, handedOut * 2, pDestBuffer, Header, count * 2);
            handedOut += count;
            nBytesWritten = (uint)(Header + count * 2);
            return EVoiceResult.k_EVoiceResultOK;
        }

        /// <summary>
        /// 16-bit mono samples at the desired rate (the nearest captured sample for each); at the captured rate
        /// exactly what was captured. Too small a buffer gets nothing, and nBytesWritten says what it needs.
        /// </summary>
        public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
        {
            nBytesWritten = 0;
            uint rate = cbCompressed >= Header ? BitConverter.ToUInt32(pCompressed, 0) : 0;
            if (rate == 0 || nDesiredSampleRate == 0 || cbCompressed % 2 != 0)
            {
                return EVoiceResult.k_EVoiceResultDataCorrupted;
            }
            long samples = (cbCompressed - Header) / 2 * (long)nDesiredSampleRate / rate;
            nBytesWritten = (uint)(samples * 2);
            if (nBytesWritten > Math.Min(cbDestBufferSize, (uint)pDestBuffer.Length))
            {
                return EVoiceResult.k_EVoiceResultBufferTooSmall;
            }
            for (long i = 0; i < samples; i++)
            {
                Buffer.BlockCopy(pCompressed, Header + (int)(i * rate / nDesiredSampleRate) * 2, pDestBuffer, (int)i * 2, 2);
            }
            return EVoiceResult.k_EVoiceResultOK;
        }
    }
}
