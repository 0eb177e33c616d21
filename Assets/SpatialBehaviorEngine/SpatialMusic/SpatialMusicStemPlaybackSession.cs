/*
 * Runs playback for a set of stem channels together with a silent reference AudioSource. Configure
 * stops and resets every source to non-looping, Doppler-free 3D defaults and mutes the reference.
 * ValidateSeparatedStems checks that each channel has a clip whose length is within 0.25 s of the
 * reference clip. Schedule starts all stems at one DSP time from a given song offset and returns
 * the DSP time that maps to song zero. ApplyVolumes and ApplySpatialization push each channel's
 * gain, mute and intensity onto its source. Null channels and channels without a Source are
 * skipped everywhere except in validation, where they fail it.
 */
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>Lifecycle manager for exactly one preloaded AudioSource per stem.</summary>
    public sealed class SpatialMusicStemPlaybackSession
    {
        ISpatialMusicStemChannel[] channels = new ISpatialMusicStemChannel[0];
        AudioSource referenceSource;

        /// <summary>Configures a completely silent drift/recording reference and per-stem 3D sources.</summary>
        public void Configure(AudioSource reference, ISpatialMusicStemChannel[] stemChannels)
        {
            referenceSource = reference;
            // A null argument becomes an empty array, so later loops never need a null check on
            // channels.
            channels = stemChannels ?? new ISpatialMusicStemChannel[0];
            if (referenceSource != null)
            {
                referenceSource.Stop();
                referenceSource.playOnAwake = false;
                referenceSource.loop = false;
                // The reference is 2D, muted and at zero volume, so it cannot be heard. It is
                // never played here; Schedule only sets its time.
                referenceSource.spatialBlend = 0f;
                referenceSource.dopplerLevel = 0f;
                referenceSource.volume = 0f;
                referenceSource.mute = true;
            }
            for (int i = 0; i < channels.Length; i++)
            {
                AudioSource source = channels[i]?.Source;
                if (source == null) continue;
                source.Stop();
                source.playOnAwake = false;
                source.loop = false;
                source.dopplerLevel = 0f;
                source.spread = 0f;
                // These rolloff and distance values are starting points; ApplySpatialization later
                // overwrites spatialBlend and both distances.
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 1.5f;
                source.maxDistance = 8f;
                source.spatialize = false;
                source.mute = channels[i].Muted;
            }
        }

        /// <summary>Verifies every assigned stem exists and matches the reference clip duration.</summary>
        public bool ValidateSeparatedStems(out string reason)
        {
            if (referenceSource == null || referenceSource.clip == null) { reason = "A reference AudioSource with a clip is required."; return false; }
            if (channels.Length == 0) { reason = "At least one separated stem channel is required."; return false; }
            float expected = referenceSource.clip.length;
            for (int i = 0; i < channels.Length; i++)
            {
                ISpatialMusicStemChannel channel = channels[i];
                if (channel == null || channel.Source == null || channel.Source.clip == null) { reason = "Missing separated stem AudioSource at channel index " + i + "."; return false; }
                // Clip lengths may differ by up to 0.25 s. For example, a 180.0 s reference
                // accepts a 180.2 s stem but rejects a 180.3 s stem.
                if (Mathf.Abs(channel.Source.clip.length - expected) > 0.25f) { reason = "Separated stem duration does not match the reference: " + channel.ElementId; return false; }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>Schedules all stems together and returns the DSP anchor offset.</summary>
        public double Schedule(float startTime, float leadTime)
        {
            // Everything is stopped first, so no stem keeps playing from an earlier schedule.
            Stop();
            // The lead time is clamped to 0.02 to 0.5 s before it is added to the current DSP
            // time.
            double dspStart = AudioSettings.dspTime + Mathf.Clamp(leadTime, 0.02f, 0.5f);
            for (int i = 0; i < channels.Length; i++)
            {
                AudioSource source = channels[i]?.Source;
                if (source == null || source.clip == null) continue;
                source.timeSamples = TimeToSample(source.clip, startTime);
                source.PlayScheduled(dspStart);
            }
            if (referenceSource != null) referenceSource.time = startTime;
            // The return value is the DSP time of song zero. For example, dspTime 10, lead 0.1 and
            // startTime 30 give dspStart 10.1 and a return of -19.9. dspTime minus that value is
            // then the song time.
            return dspStart - startTime;
        }

        /// <summary>Hard stops all separately playing stems.</summary>
        public void Stop()
        {
            for (int i = 0; i < channels.Length; i++)
            {
                AudioSource source = channels[i]?.Source;
                if (source != null) source.Stop();
            }
        }

        /// <summary>Applies transport volume conservatively. No large duration smoothing is performed here.</summary>
        public void ApplyVolumes(float masterVolume)
        {
            float safe = Mathf.Clamp01(masterVolume);
            for (int i = 0; i < channels.Length; i++)
            {
                ISpatialMusicStemChannel channel = channels[i];
                if (channel?.Source == null) continue;
                // The master volume is clamped to 0 to 1 and the channel gain to 0 to 1.5. For
                // example, master 0.8 with gain 1.25 requests a volume of 1.0.
                channel.Source.volume = safe * Mathf.Clamp(channel.Gain, 0f, 1.5f);
                channel.Source.mute = channel.Muted;
            }
        }

        /// <summary>
        /// Mild per-stem spatial orchestration; intensity never changes gain,
        /// so the mix remains balanced at every behavior level.
        /// </summary>
        public void ApplySpatialization()
        {
            for (int i = 0; i < channels.Length; i++)
            {
                ISpatialMusicStemChannel channel = channels[i];
                if (channel?.Source == null) continue;
                // Spatial intensity 0 to 4 maps to 0 to 1. For example, intensity 2 gives 0.5,
                // which sets spatialBlend 0.775, minDistance 1.175 and maxDistance 10.5. Volume is
                // not touched.
                float intensity01 = Mathf.InverseLerp(0f, 4f, channel.SpatialIntensity);
                channel.Source.spatialBlend = Mathf.Lerp(0.55f, 1f, intensity01);
                channel.Source.minDistance = Mathf.Lerp(1.7f, 0.65f, intensity01);
                channel.Source.maxDistance = Mathf.Lerp(7f, 14f, intensity01);
            }
        }

        static int TimeToSample(AudioClip clip, float songTime)
        {
            if (clip == null || clip.frequency <= 0) return 0;
            // Song time is clamped into the clip, not wrapped, and rounded to the nearest sample.
            // For example, 2.5 s at 44100 Hz gives 110250. Times past the end give the last
            // sample.
            float clamped = Mathf.Clamp(songTime, 0f, clip.length);
            return Mathf.Clamp(Mathf.RoundToInt(clamped * clip.frequency), 0, Mathf.Max(0, clip.samples - 1));
        }
    }
}
