/*
 * Converts a mock voice feature record into the engine's AudioObjectState and VoiceState, clamping
 * each value into the range those models use. The To… methods allocate a fresh state and delegate
 * to the matching Fill… method. Convert fills both states inside one reusable result holder,
 * recreating either member if it has been set to null. A null input writes only identity,
 * confidence and activity fields and returns, so a reused state keeps the remaining values from
 * its previous fill.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine.Demos.EmbodiedChat
{
    /// <summary>
    /// Mutable voice-input contract for the embodied chat demo.
    /// A future Live Voice Monitor component can fill this class from microphone/audio analysis,
    /// without changing the spatial behaviour demo adapter or spatial playback runtime.
    /// </summary>
    [Serializable]
    public class MockEmbodiedChatVoiceInput
    {
        public double timestamp;
        public float rms;
        public float peak;
        public float normalizedLoudness;
        public float lowBandEnergy;
        public float midBandEnergy;
        public float highBandEnergy;
        public float spectralCentroid;
        public float voicedProbability;
        public float arousal;
        public float valence;
        public bool isSpeaking;
        public float speechRate;
        /// <summary>
        /// Defaults to 1 so that a newly created input only needs isSpeaking set to be treated as
        /// active.
        /// </summary>
        public float confidence = 1f;
        /// <summary>
        /// Starts empty; FillVoiceState also turns a null intent into an empty string.
        /// </summary>
        public string commandIntent = string.Empty;
    }

    /// <summary>
    /// Reusable output holder so demo controllers can avoid allocating adapter objects every frame.
    /// </summary>
    [Serializable]
    public class EmbodiedChatVoiceAdapterResult
    {
        /// <summary>
        /// Both members are created up front so that Convert can fill them in place without
        /// allocating.
        /// </summary>
        public AudioObjectState audioObjectState = new AudioObjectState();
        public VoiceState voiceState = new VoiceState();
    }

    /// <summary>
    /// Converts Embodied Chat voice feature data into the Spatial Behavior Engine audio/voice state models.
    /// This keeps Embodied Chat as a demo caller: no spatial behaviour logic, hardware playback, or Unity room
    /// logic lives in the engine or adapter.
    /// </summary>
    public static class EmbodiedChatVoiceStateAdapter
    {
        public static AudioObjectState ToAudioObjectState(MockEmbodiedChatVoiceInput input, string objectId = "mainVoice")
        {
            var state = new AudioObjectState();
            FillAudioObjectState(input, state, objectId);
            return state;
        }

        public static void FillAudioObjectState(
            MockEmbodiedChatVoiceInput input,
            AudioObjectState state,
            string objectId = "mainVoice")
        {
            // With no target there is nothing to write, so the call silently does nothing.
            if (state == null)
            {
                return;
            }

            // Only these four fields are reset; loudness, bands and the other values keep whatever
            // the previous fill wrote.
            if (input == null)
            {
                state.objectId = objectId;
                state.objectType = "Voice";
                state.confidence = 0f;
                state.isActive = false;
                return;
            }

            var confidence = Mathf.Clamp01(input.confidence);

            state.objectId = objectId;
            state.objectType = "Voice";
            state.timestamp = input.timestamp;
            // RMS becomes loudness, floored at 0 but with no upper bound, unlike
            // normalizedLoudness below.
            state.loudness = Mathf.Max(0f, input.rms);
            state.peak = Mathf.Max(0f, input.peak);
            state.normalizedLoudness = Mathf.Clamp01(input.normalizedLoudness);
            state.lowBandEnergy = Mathf.Max(0f, input.lowBandEnergy);
            state.midBandEnergy = Mathf.Max(0f, input.midBandEnergy);
            state.highBandEnergy = Mathf.Max(0f, input.highBandEnergy);
            state.spectralCentroid = Mathf.Max(0f, input.spectralCentroid);
            // Salience is the larger of loudness and voiced probability, clamped: loudness 0.3
            // with voicedProbability 0.8 gives 0.8.
            state.salience = Mathf.Clamp01(Mathf.Max(input.normalizedLoudness, input.voicedProbability));
            state.arousal = Mathf.Clamp01(input.arousal);
            // Valence is signed, so it is clamped to -1..1 rather than 0..1.
            state.valence = Mathf.Clamp(input.valence, -1f, 1f);
            state.confidence = confidence;
            // Uses the clamped confidence, so a negative input confidence such as -0.2 becomes 0
            // and marks the voice inactive even while speaking.
            state.isActive = input.isSpeaking && confidence > 0f;
        }

        public static VoiceState ToVoiceState(MockEmbodiedChatVoiceInput input)
        {
            var state = new VoiceState();
            FillVoiceState(input, state);
            return state;
        }

        public static void FillVoiceState(MockEmbodiedChatVoiceInput input, VoiceState state)
        {
            if (state == null)
            {
                return;
            }

            // As in FillAudioObjectState, only these two fields are reset and the rest keep their
            // earlier values.
            if (input == null)
            {
                state.modelConfidence = 0f;
                state.isSpeaking = false;
                return;
            }

            state.isSpeaking = input.isSpeaking;
            state.voicedProbability = Mathf.Clamp01(input.voicedProbability);
            state.speechRate = Mathf.Max(0f, input.speechRate);
            state.estimatedEmotionArousal = Mathf.Clamp01(input.arousal);
            state.estimatedEmotionValence = Mathf.Clamp(input.valence, -1f, 1f);
            // Normalizes a null intent so that consumers never see null here.
            state.commandIntent = input.commandIntent ?? string.Empty;
            state.modelConfidence = Mathf.Clamp01(input.confidence);
        }

        public static EmbodiedChatVoiceAdapterResult Convert(MockEmbodiedChatVoiceInput input, string objectId = "mainVoice")
        {
            var result = new EmbodiedChatVoiceAdapterResult();
            Convert(input, result, objectId);
            return result;
        }

        public static void Convert(
            MockEmbodiedChatVoiceInput input,
            EmbodiedChatVoiceAdapterResult result,
            string objectId = "mainVoice")
        {
            // Without a holder there is nowhere to write results, so nothing happens.
            if (result == null)
            {
                return;
            }

            // Members may have been nulled, for example through serialization, so they are
            // recreated before filling.
            if (result.audioObjectState == null)
            {
                result.audioObjectState = new AudioObjectState();
            }

            if (result.voiceState == null)
            {
                result.voiceState = new VoiceState();
            }

            FillAudioObjectState(input, result.audioObjectState, objectId);
            FillVoiceState(input, result.voiceState);
        }
    }
}
