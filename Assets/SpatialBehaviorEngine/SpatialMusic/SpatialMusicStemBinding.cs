using System;
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>Binds an analysis elementId to the AudioSource and applier that play and move its stem.</summary>
    [Serializable]
    public class SpatialMusicStemBinding
    {
        /// <summary>
        /// Must equal the elementId used in the analysis; it defaults to empty rather than null.
        /// </summary>
        public string elementId = string.Empty;
        public AudioSource audioSource;
        public SpatialBehaviorApplier behaviorApplier;
        /// <summary>
        /// Range only limits the inspector slider; code can still assign values outside 0 to 1.
        /// </summary>
        [Range(0f, 1f)] public float gain = 1f;
    }
}
