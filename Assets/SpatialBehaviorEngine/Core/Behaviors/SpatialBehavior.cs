/*
 * Holds one object's spatial placement and motion settings as serializable public fields.
 * ClampValues pulls them into valid ranges and pushes trajectoryType into the nested trajectory
 * spec.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class SpatialBehavior
    {
        public string objectId = string.Empty;
        public bool enabled = true;
        public Vector3 position = Vector3.zero;
        public float distance = 1f;
        public float spread;
        public float elevation;
        public float azimuth;
        public float movementIntensity;
        public float movementSpeed = 1f;
        public float randomness;
        public TrajectoryType trajectoryType;
        public TrajectorySpec trajectory = new TrajectorySpec();
        public bool lockToCenter;
        public float priority;
        public float startTime;
        public float duration;

        /// <summary>
        /// Raises negative spread, distance, movement values and duration to zero and clamps
        /// randomness to 0..1. Elevation, azimuth, priority and startTime are left as set.
        /// </summary>
        public void ClampValues()
        {
            spread = Mathf.Max(0f, spread);
            distance = Mathf.Max(0f, distance);
            movementIntensity = Mathf.Max(0f, movementIntensity);
            movementSpeed = Mathf.Max(0f, movementSpeed);
            randomness = Mathf.Clamp01(randomness);
            duration = Mathf.Max(0f, duration);

            if (trajectory != null)
            {
                // trajectoryType overrides trajectory.type, so the spec's type is overwritten
                // before its own clamp runs.
                trajectory.type = trajectoryType;
                trajectory.ClampValues();
            }
        }
    }
}
