/*
 * Holds a processed song's id, name, analysis text and stem clips, with lookup of a clip by
 * element id.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>One processed song: its analysis and one clip per separated stem.</summary>
    [Serializable]
    public class RealSongCatalogEntry
    {
        public string songId = string.Empty;
        public string displayName = string.Empty;
        public TextAsset analysisJson;
        public RealSongStemAsset[] stems = new RealSongStemAsset[0];

        /// <summary>
        /// Returns the first stem whose elementId matches ignoring case, so "Vocals" finds
        /// "vocals"; null stems, an empty id or no match give null, and null slots are skipped.
        /// </summary>
        public AudioClip FindStem(string elementId)
        {
            if (stems == null || string.IsNullOrEmpty(elementId))
                return null;

            for (int i = 0; i < stems.Length; i++)
            {
                RealSongStemAsset stem = stems[i];
                if (stem != null && string.Equals(stem.elementId, elementId, StringComparison.OrdinalIgnoreCase))
                    return stem.clip;
            }

            return null;
        }
    }
}
