/*
 * A plain serializable record of one audio object's measurements at a timestamp; it holds data
 * only and has no behavior of its own.
 */
using System;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class AudioObjectState
    {
        public string objectId = string.Empty;
        public string objectType = "AudioObject";
        public double timestamp;
        public float loudness;
        public float peak;
        public float normalizedLoudness;
        public float lowBandEnergy;
        public float midBandEnergy;
        public float highBandEnergy;
        public float spectralCentroid;
        public float salience;
        /// <summary>
        /// Confidence starts at 1 and every other number starts at zero.
        /// </summary>
        public float confidence = 1f;
        public float arousal;
        public float valence;
        public bool isActive;
    }
}
