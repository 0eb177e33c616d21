/*
 * Holds speech features such as voicing, rate, emotion estimates and a command intent, with model
 * confidence defaulting to 1.
 */
using System;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class VoiceState
    {
        public bool isSpeaking;
        public float voicedProbability;
        public float speechRate;
        public float estimatedEmotionArousal;
        public float estimatedEmotionValence;
        public string commandIntent = string.Empty;
        public float modelConfidence = 1f;
    }
}
