/*
 * Parsed from each worker output line by JsonUtility; keys map to these fields, and an absent key
 * leaves an empty string or zero.
 */
using System;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>One JSON-line event of the local separation worker.</summary>
    [Serializable]
    public sealed class SpatialMusicProcessorEvent
    {
        public string type = string.Empty;
        public string jobId = string.Empty;
        public string message = string.Empty;
        public string error = string.Empty;
        public float progress;
        public string manifestPath = string.Empty;
    }
}
