// Stand-in for the Unity engine's audio module (UnityEngine.AudioModule): clips, sources, listener, filters, mixer groups.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    /// <summary>PCM data held in memory: frames of interleaved channels.</summary>
    public partial class AudioClip : Object
    {
        private float[] data = new float[0];
        private int lengthSamples, channelCount, sampleRate;

        public int samples => lengthSamples;
        public int channels => channelCount;
        public int frequency => sampleRate;
        public float length => sampleRate > 0 ? (float)lengthSamples / sampleRate : 0f;

        /// <summary>
        /// The stream argument is ignored here. Every clip keeps all its samples in memory, whereas
        /// the engine can create a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip();
            clip.name = name;
            clip.lengthSamples = lengthSamples;
            clip.channelCount = channels;
            clip.sampleRate = frequency;
            clip.data = new float[(long)lengthSamples * channels];
            return clip;
        }

        /// <summary>Copies interleaved samples from frame offsetSamples on (wrapping around like the engine).</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int total = this.data.Length, start = (int)(((long)offsetSamples * channelCount) % total);
            if (start < 0) start += total;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % total];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= lengthSamples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            int total = this.data.Length, start = offsetSamples * channelCount;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % total] = data[i];
            return true;
        }
    }

    public partial class AudioBehaviour : Behaviour { }

    /// <summary>
    /// Holds its settings; isPlaying and time follow the clip's length against Time.time (scaled by pitch),
    /// one-shots included. Nothing is mixed or heard.
    /// </summary>
    public partial class AudioSource : AudioBehaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public bool spatialize;
        public float dopplerLevel = 1f;
        public float panStereo;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public bool bypassListenerEffects, bypassReverbZones;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        private bool playing;
        private bool paused;
        private bool sought;           // time was set while not playing: the next Play starts there
        private float startedAt;       // Time.time when playback (re)started
        private float startOffset;     // clip position at startedAt
        private float oneShotsUntil = float.NegativeInfinity;

        /// <summary>
        /// Negative pitch only changes the speed here, and the position still advances. The engine
        /// plays the clip backwards.
        /// </summary>
        private float Rate => Mathf.Abs(pitch);

        private float Position
        {
            get
            {
                if (clip == null) return 0f;
                if (!playing || paused) return startOffset;
                float position = startOffset + (Time.time - startedAt) * Rate;
                return loop && clip.length > 0f ? position % clip.length : position;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (paused) return false;
                if (Time.time < oneShotsUntil) return true;
                if (!playing || clip == null) return false;
                return loop || Position < clip.length;
            }
        }

        /// <summary>Playback position in seconds; set it before Play to start from there.</summary>
        public float time
        {
            get
            {
                float position = Position;
                return clip != null && position >= clip.length && !loop ? 0f : position;
            }
            set
            {
                // While the clip plays this seeks; otherwise the next Play starts here.
                sought = !(playing && !paused && clip != null && (loop || Position < clip.length));
                startOffset = clip != null ? Mathf.Clamp(value, 0f, clip.length) : Mathf.Max(0f, value);
                startedAt = Time.time;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            // Starts where `time` was last set to, else from the beginning.
            startOffset = sought ? Mathf.Clamp(startOffset, 0f, clip.length) : 0f;
            sought = false;
            startedAt = Time.time;
            playing = true;
            paused = false;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored. A one-shot only keeps isPlaying true until the clip would have
        /// ended at the current pitch.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float until = Rate > 0f ? Time.time + clip.length / Rate : float.PositiveInfinity;
            oneShotsUntil = Mathf.Max(oneShotsUntil, until);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            sought = false;
            startOffset = 0f;
            oneShotsUntil = float.NegativeInfinity;
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null && !playing) Play();
        }

        private void OnDisable() => Stop();
    }

    public partial class AudioListener : AudioBehaviour
    {
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
