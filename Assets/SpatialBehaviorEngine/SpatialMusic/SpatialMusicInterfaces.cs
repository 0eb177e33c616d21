/*
 * Declares two read-only contracts: one for a stem's audio source, gain, mute state and spatial
 * intensity, and one for index-based song catalog lookup with clamping.
 */
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    public interface ISpatialMusicStemChannel
    {
        string ElementId { get; }
        AudioSource Source { get; }
        float Gain { get; }
        bool Muted { get; }
        float SpatialIntensity { get; }
    }

    public interface ISpatialMusicSongCatalog
    {
        int Count { get; }
        bool TryGet(int index, out RealSongCatalogEntry entry);
        int ClampIndex(int index);
    }
}
