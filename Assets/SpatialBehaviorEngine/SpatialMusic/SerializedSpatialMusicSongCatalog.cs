/*
 * Read-only catalog over a fixed array, where a null array counts as empty.
 */
namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>Song catalog over the entries serialized on a controller.</summary>
    public sealed class SerializedSpatialMusicSongCatalog : ISpatialMusicSongCatalog
    {
        readonly RealSongCatalogEntry[] entries;

        public SerializedSpatialMusicSongCatalog(RealSongCatalogEntry[] entries)
        {
            this.entries = entries ?? new RealSongCatalogEntry[0];
        }

        public int Count => entries.Length;

        public bool TryGet(int index, out RealSongCatalogEntry entry)
        {
            // Out-of-range indexes and null slots both give false.
            entry = index >= 0 && index < entries.Length ? entries[index] : null;
            return entry != null;
        }

        public int ClampIndex(int index)
        {
            // With three entries, 7 clamps to 2 and -1 to 0; an empty catalog returns 0, which
            // TryGet then rejects.
            return entries.Length == 0 ? 0 : UnityEngine.Mathf.Clamp(index, 0, entries.Length - 1);
        }
    }
}
