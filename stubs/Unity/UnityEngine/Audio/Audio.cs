// Stand-in for Unity's audio (engine host): nothing is heard; sources and clips keep what is set and played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public partial class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n < 0) return false;
            Array.Copy(data, 0, this.data, at, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n < 0) return false;
            Array.Copy(this.data, at, data, 0, n);
            return true;
        }
    }

    /// <summary>Plays silently: Play keeps the clip in LastPlayed, PlayOneShot appends to OneShots;
    /// isPlaying holds from Play until Stop, or until a non-looping clip's length has passed in Time.time.</summary>
    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public bool playOnAwake = true;

        /// <summary>Host-readable: the clip of the last Play, and every one-shot clip played.</summary>
        public AudioClip LastPlayed { get; private set; }
        public List<AudioClip> OneShots = new List<AudioClip>();

        bool playing;
        float startedAt;

        public bool isPlaying => playing && clip != null
            && (loop || Time.time - startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch)));

        public void Play()
        {
            LastPlayed = clip;
            playing = clip != null;
            startedAt = Time.time;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) OneShots.Add(clip);
        }

        public void Stop() => playing = false;
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }
}
