// Stand-in for Unity (UnityEngine audio: AudioClip, AudioSource and their enums): nothing is heard; a source counts
// as playing from Play() until Stop() or until its (non-looping) clip has run out.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, WAV = 20 }

    public sealed class AudioClip : Object
    {
        private sealed class Samples : IStandInState<Samples>
        {
            public float[] Items = new float[0];
            public Samples Copy() => new Samples { Items = (float[])Items.Clone() };
        }

        private Owned<Samples> _samplesBox;
        private int _samples;
        private int _channels;
        private int _frequency;

        private AudioClip() { }

        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency };
            clip._samplesBox.Of(clip).Items = new float[lengthSamples * channels];
            return clip;
        }

        // Writes interleaved samples starting at a sample frame; what does not fit is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= _samples) return false;
            float[] stored = _samplesBox.Of(this).Items;
            int start = offsetSamples * _channels;
            Array.Copy(data, 0, stored, start, Math.Min(data.Length, stored.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private sealed class Curves : IStandInState<Curves>
        {
            public Dictionary<AudioSourceCurveType, AnimationCurve> Items = new Dictionary<AudioSourceCurveType, AnimationCurve>();
            public Curves Copy() => new Curves { Items = new Dictionary<AudioSourceCurveType, AnimationCurve>(Items) };
        }

        private Owned<Curves> _curves;
        private bool _playing;
        private float _startedAt;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>
        /// The time stays as set while playing, unlike Unity, where it advances with playback.
        /// isPlaying subtracts it from the clip length, so here it acts only as a starting offset.
        /// </summary>
        public float time { get; set; }

        public bool isPlaying
        {
            get
            {
                if (!_playing || clip == null) return false;
                if (loop) return true;
                if (Time.unscaledTime - _startedAt < clip.length - time) return true;
                _playing = false;
                return false;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = false;
            time = 0f;
        }

        // One-shots overlay the source and do not change what it is playing.
        public void PlayOneShot(AudioClip clip) { }
        /// <summary>
        /// Both overloads have empty bodies, so a null clip passes without notice, unlike Unity,
        /// which logs an error for it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves.Of(this).Items[type] = curve;
    }
}
