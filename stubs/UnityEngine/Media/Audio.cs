// Stand-in for UnityEngine's audio (Unity engine): AudioSource, AudioClip, AudioListener and
// AudioSettings as state. Nothing is heard; a source plays for its clip's length (in unscaled time,
// as Unity's audio ignores timeScale) and AudioListener.pause holds it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        int lengthSamples, channelCount, rate;
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) { Debug.LogError("Number of channels in created clip must be greater than 0"); return null; }
            if (frequency <= 0) { Debug.LogError("Frequency in created clip must be greater than 0"); return null; }
            if (lengthSamples <= 0) { Debug.LogError("Length of created clip must be larger than 0"); return null; }
            return new AudioClip
            {
                name = name, lengthSamples = lengthSamples, channelCount = channels, rate = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        // Seconds: samples per channel over the sample rate.
        public float length => rate > 0 ? lengthSamples / (float)rate : 0f;

        // Interleaved samples written from offsetSamples on; what runs past the end wraps to the start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException();
            if (offsetSamples < 0 || offsetSamples >= lengthSamples) { Debug.LogError("AudioClip.SetData failed; invalid offset"); return false; }
            int n = this.data.Length, at = offsetSamples * channelCount;
            for (int i = 0; i < data.Length; i++) this.data[(at + i) % n] = data[i];
            return true;
        }

        // Interleaved samples read from offsetSamples on; what runs past the end wraps to the start.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException();
            int n = this.data.Length, at = offsetSamples * channelCount;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(at + i) % n];
            return true;
        }

        internal override void AfterClone() { data = (float[])data.Clone(); }
    }

    public class AudioListener : Behaviour
    {
        static float vol = 1f;
        public static float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
    }

    public class AudioSource : Behaviour, IEngineBehaviour
    {
        static readonly List<AudioSource> sounding = new List<AudioSource>();

        AudioClip clipRef;
        float position, vol = 1f, pitchValue = 1f, blend, minDist = 1f, maxDist = 500f, doppler = 1f;
        bool playing;
        // End times (in the source's own clock) of the PlayOneShot voices still sounding.
        readonly List<float> oneShots = new List<float>();
        float clock;

        public AudioClip clip { get => clipRef; set => clipRef = value; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get; set; }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public float minDistance { get => minDist; set => minDist = Mathf.Max(0f, value); }
        public float maxDistance { get => maxDist; set => maxDist = Mathf.Max(minDist, value); }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get => doppler; set => doppler = Mathf.Clamp(value, 0f, 5f); }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }

        // Playback position in the clip, in seconds.
        public float time
        {
            get => position;
            set
            {
                float len = clipRef != null ? clipRef.length : 0f;
                if (value < 0f || (clipRef != null && value > len)) { Debug.LogWarning("Error: Cannot seek audio source to position " + value); return; }
                position = value;
            }
        }

        public void Play()
        {
            if (clipRef == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            // Playing again starts over; from a stop it starts where time was set.
            if (playing) position = 0f;
            playing = true;
            Sound();
        }

        public void Stop()
        {
            playing = false;
            position = 0f;
            oneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            float rate = Mathf.Abs(pitchValue);
            if (rate <= 0f) return;
            oneShots.Add(clock + clip.length / rate);
            Sound();
        }

        internal bool IsSounding => playing || oneShots.Count > 0;

        void Sound() { if (!sounding.Contains(this)) sounding.Add(this); }

        // Each frame: the sources that sound advance by the frame's unscaled time times the pitch.
        internal static void Tick(float dt)
        {
            foreach (var s in sounding.ToArray())
            {
                if (s.destroyed || !s.IsSounding) { sounding.Remove(s); continue; }
                if (AudioListener.pause && !s.ignoreListenerPause) continue;
                float rate = Mathf.Abs(s.pitchValue);
                s.clock += dt;
                s.oneShots.RemoveAll(end => end <= s.clock);
                if (s.playing)
                {
                    float len = s.clipRef != null ? s.clipRef.length : 0f;
                    s.position += dt * rate;
                    if (len <= 0f) s.Stop();
                    else if (s.position >= len)
                    {
                        if (s.loop) s.position %= len;
                        else { s.playing = false; s.position = 0f; }
                    }
                }
                if (!s.IsSounding) sounding.Remove(s);
            }
        }

        void IEngineBehaviour.OnEngineEnable() { if (playOnAwake && clipRef != null) Play(); }
        void IEngineBehaviour.OnEngineDisable() => Stop();
        void IEngineBehaviour.OnEngineDestroy() { Stop(); sounding.Remove(this); }

        internal override void CopyState(Component source, Func<object, object> remap)
        {
            base.CopyState(source, remap);
            playing = false; position = 0f; clock = 0f;
            oneShots.Clear();
        }
    }
}

namespace UnityEngine.Audio
{
    // The game opens this namespace without using a type of it; a namespace exists through its types.
    internal static class AudioNamespace { }
}
