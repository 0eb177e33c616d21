// Stand-in for Unity: audio clips that hold real samples, and audio sources that keep a play position on the
// dsp clock (no sound device); GetSpectrumData is a windowed FFT of the clip at that position, resampled to the
// output rate as Unity's mixer does.
using System;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }

    public enum AudioRolloffMode
    {
        Logarithmic
    }

    /// <summary>
    /// Only BlackmanHarris is defined in this stub; Unity's enum also has Rectangular, Triangle,
    /// Hamming, Hanning and Blackman.
    /// </summary>
    public enum FFTWindow
    {
        BlackmanHarris = 5
    }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored in this stub; in Unity it requests a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0)
            {
                return false;
            }

            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = this.data[(start + i) % this.data.Length];
            }

            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                return false;
            }

            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>
        /// This stub frees nothing and returns true; Unity releases the clip's loaded audio data.
        /// </summary>
        public bool UnloadAudioData() => true;

        internal float Sample(long frame, int channel) => frame < 0 || frame >= samples ? 0f : data[frame * channels + Math.Min(channel, channels - 1)];

        // Linear interpolation between the frames around a fractional position, as the mixer resamples.
        internal float Sample(double frame, int channel)
        {
            long index = (long)Math.Floor(frame);
            float blend = (float)(frame - index);
            return Sample(index, channel) * (1f - blend) + Sample(index + 1, channel) * blend;
        }
    }

    public sealed class AudioSettings
    {
        public static double dspTime => Engine.Clock;
        /// <summary>
        /// The rate is fixed at 48000 in this stub, while Unity reports the output device's rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    /// <summary>
    /// This class is empty in this stub, unlike Unity's, which has volume and pause settings.
    /// </summary>
    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip currentClip;
        private double anchorPosition;
        private double anchorDsp;
        private bool playing;
        private bool paused;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>
        /// The spatial, doppler, distance, pan, spread and rolloff settings are only stored in this
        /// stub and affect nothing, whereas Unity applies them when mixing.
        /// </summary>
        public bool spatialize { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float panStereo { get; set; }
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }

        public AudioClip clip
        {
            get => currentClip;
            set
            {
                currentClip = value;
                playing = false;
                paused = false;
                anchorPosition = 0d;
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return playing && !paused;
            }
        }

        public int timeSamples
        {
            get => (int)Position();
            set => Seek(value);
        }

        public float time
        {
            get => currentClip == null ? 0f : (float)(Position() / currentClip.frequency);
            set => Seek(currentClip == null ? 0d : value * (double)currentClip.frequency);
        }

        public void Play()
        {
            if (currentClip == null)
            {
                return;
            }

            double position = playing ? Position() : anchorPosition;
            playing = true;
            paused = false;
            anchorDsp = AudioSettings.dspTime;
            anchorPosition = Clamp(position);
        }

        public void PlayScheduled(double time)
        {
            if (currentClip == null)
            {
                return;
            }

            double position = playing ? Position() : anchorPosition;
            playing = true;
            paused = false;
            anchorDsp = Math.Max(time, AudioSettings.dspTime);
            anchorPosition = Clamp(position);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            anchorPosition = 0d;
        }

        public void Pause()
        {
            if (playing && !paused)
            {
                anchorPosition = Position();
                paused = true;
            }
        }

        public void UnPause()
        {
            if (playing && paused)
            {
                paused = false;
                anchorDsp = AudioSettings.dspTime;
            }
        }

        /// <summary>
        /// The window argument is ignored, and Blackman-Harris is always applied. The array length
        /// is also not checked against Unity's rule of a power of two from 64 to 8192.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            Array.Clear(samples, 0, samples.Length);
            if (currentClip == null || !isPlaying || mute)
            {
                return;
            }

            // Unity takes the spectrum of what it mixes, at the output rate: resample the clip to that rate.
            int size = samples.Length * 2;
            double end = Position();
            double step = (double)currentClip.frequency / AudioSettings.outputSampleRate;
            double[] real = new double[size];
            double[] imaginary = new double[size];
            double windowSum = 0d;
            for (int i = 0; i < size; i++)
            {
                double w = BlackmanHarris(i, size);
                windowSum += w;
                real[i] = currentClip.Sample(end - (size - i) * step, channel) * volume * w;
            }

            Fft.Transform(real, imaginary);
            for (int k = 0; k < samples.Length; k++)
            {
                samples[k] = (float)(Math.Sqrt(real[k] * real[k] + imaginary[k] * imaginary[k]) / windowSum);
            }
        }

        private void OnEnable()
        {
            if (playOnAwake && currentClip != null && !playing)
            {
                Play();
            }
        }

        private void Seek(double position)
        {
            anchorPosition = Clamp(position);
            anchorDsp = Math.Max(anchorDsp, AudioSettings.dspTime);
            if (playing && !paused)
            {
                anchorDsp = AudioSettings.dspTime;
            }
        }

        private double Clamp(double position) => currentClip == null ? 0d : Math.Max(0d, Math.Min(position, currentClip.samples - 1));

        private double Position()
        {
            Advance();
            if (!playing || paused)
            {
                return anchorPosition;
            }

            double elapsed = AudioSettings.dspTime - anchorDsp;
            return elapsed <= 0d ? anchorPosition : anchorPosition + elapsed * currentClip.frequency;
        }

        private void Advance()
        {
            if (!playing || paused || currentClip == null || currentClip.samples == 0)
            {
                return;
            }

            double elapsed = AudioSettings.dspTime - anchorDsp;
            double position = anchorPosition + Math.Max(0d, elapsed) * currentClip.frequency;
            if (position < currentClip.samples)
            {
                return;
            }

            if (loop)
            {
                anchorPosition = position % currentClip.samples;
                anchorDsp = AudioSettings.dspTime;
                return;
            }

            Stop();
        }

        // The one window the project asks for.
        private static double BlackmanHarris(int i, int size)
        {
            double x = 2d * Math.PI * i / (size - 1);
            return 0.35875d - 0.48829d * Math.Cos(x) + 0.14128d * Math.Cos(2d * x) - 0.01168d * Math.Cos(3d * x);
        }
    }

    internal static class Fft
    {
        // In-place radix-2 Cooley-Tukey transform; the length must be a power of two.
        public static void Transform(double[] real, double[] imaginary)
        {
            int n = real.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }

                j ^= bit;
                if (i < j)
                {
                    (real[i], real[j]) = (real[j], real[i]);
                    (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
                }
            }

            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = -2d * Math.PI / length;
                for (int start = 0; start < n; start += length)
                {
                    for (int k = 0; k < length / 2; k++)
                    {
                        double cos = Math.Cos(angle * k);
                        double sin = Math.Sin(angle * k);
                        int a = start + k;
                        int b = a + length / 2;
                        double tr = real[b] * cos - imaginary[b] * sin;
                        double ti = real[b] * sin + imaginary[b] * cos;
                        real[b] = real[a] - tr;
                        imaginary[b] = imaginary[a] - ti;
                        real[a] += tr;
                        imaginary[a] += ti;
                    }
                }
            }
        }
    }
}
