/*
 * One separated stem: the elementId FindStem matches case-insensitively, and its clip.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    [Serializable]
    public class RealSongStemAsset
    {
        public string elementId = string.Empty;
        public AudioClip clip;
    }
}
