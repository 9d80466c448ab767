// Stand-in for the engine's audio (UnityEngine, UnityEngine.Audio): clips hold their samples, and a
// source keeps the samples it is given to play, so a test or try can read what was heard. Nothing is mixed
// or output, and whether a sound reaches the listener is left to the caller: settings are kept as set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public class AudioClip : Object
    {
        internal float[] data;
        private int frequency;

        public float length => (float)data.Length / frequency;

        // Streamed or not, a clip here is its samples.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels], frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples, Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>
        /// The stand-in's own: every sample played, in order.
        /// </summary>
        public readonly List<float> played = new List<float>();

        /// <summary>
        /// A disabled or inactive source plays nothing.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
            if (isActiveAndEnabled && clip)
                played.AddRange(clip.data);
        }

        public void Play() { PlayOneShot(clip); }
        public void Stop() { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
