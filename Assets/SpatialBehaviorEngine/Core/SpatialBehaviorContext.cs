/*
 * Groups scene-wide settings and the current time, which a behavior generator receives alongside
 * each state.
 */
using System;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class SpatialBehaviorContext
    {
        public float globalIntensity = 1f;
        public float sceneRadius = 10f;
        public bool conservativeMode = true;
        public bool lockMainVoiceOrMelody = true;
        public float globalRandomness;
        public float time;
    }
}
