/*
 * A serializable record of one preference change, such as a numeric, boolean, string, trajectory
 * or preset value aimed at a target and parameter, with a text timestamp.
 */
using System;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class PreferenceEvent
    {
        public string eventType = string.Empty;
        public string timestamp = string.Empty;
        public string source = string.Empty;
        public string targetId = string.Empty;
        public string parameterName = string.Empty;
        public float numericValue;
        public bool boolValue;
        public string stringValue = string.Empty;
        public TrajectoryType trajectoryType;
        public string presetName = string.Empty;
        public string note = string.Empty;

        /// <summary>
        /// Null arguments become empty strings. The timestamp is the current UTC time in round-trip
        /// "o" format. Value fields keep their defaults, so the caller sets the one that applies
        /// after creation.
        /// </summary>
        public static PreferenceEvent Create(string eventType, string source = "", string targetId = "")
        {
            return new PreferenceEvent
            {
                eventType = eventType ?? string.Empty,
                source = source ?? string.Empty,
                targetId = targetId ?? string.Empty,
                timestamp = DateTime.UtcNow.ToString("o")
            };
        }
    }
}
