/*
 * Serializable comfort limits that the coordinator clamps to before using them for angles,
 * distances, motion, randomness, the chorus coupling and the moving-element budget.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class SpatialMusicComfortSettings
    {
        public int maxSimultaneousMovingElements = 3;
        public float maxAzimuth = 70f;
        public float maxElevation = 25f;
        public float minimumDistance = 0.8f;
        public float maximumDistance = 5f;
        public float maxMovementIntensity = 0.6f;
        public float maxMovementSpeed = 2.5f;
        public float maxRandomness = 0.2f;
        public float chorusVocalDrumCoupling = 0.06f;
        public bool keepLeadVoiceFrontal = true;

        public void ClampValues()
        {
            maxSimultaneousMovingElements = Mathf.Max(0, maxSimultaneousMovingElements);
            maxAzimuth = Mathf.Clamp(maxAzimuth, 0f, 180f);
            maxElevation = Mathf.Clamp(maxElevation, 0f, 90f);
            minimumDistance = Mathf.Max(0f, minimumDistance);
            // Runs after the minimum is floored, so the maximum is never below it: a minimum of 3
            // with a maximum of 2 becomes 3 and 3. The coupling is capped at 0.2.
            maximumDistance = Mathf.Max(minimumDistance, maximumDistance);
            maxMovementIntensity = Mathf.Max(0f, maxMovementIntensity);
            maxMovementSpeed = Mathf.Max(0f, maxMovementSpeed);
            maxRandomness = Mathf.Clamp01(maxRandomness);
            chorusVocalDrumCoupling = Mathf.Clamp(chorusVocalDrumCoupling, 0f, 0.2f);
        }
    }
}
