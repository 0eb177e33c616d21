/*
 * Coroutine that resolves the manifest's folder into song info. A read failure is reported through
 * failed and the coroutine stops; otherwise the Android library's Load coroutine runs nested here
 * with the same callbacks.
 */
using System;
using System.Collections;
using System.IO;
using SpatialBehaviorEngine.Apps.SpatialMusicAndroid;
using SpatialBehaviorEngine.SpatialMusic;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>Loads a processed song from its manifest with the same reader as the Android song library.</summary>
    public static class SpatialMusicRuntimeSongLoader
    {
        public static IEnumerator Load(string manifestPath, Action<RealSongCatalogEntry> completed, Action<string> failed)
        {
            // A null manifest path is treated as empty before its directory is taken.
            if (!AndroidPreprocessedSongLibrary.TryReadSongDirectory(Path.GetDirectoryName(manifestPath ?? string.Empty), out AndroidPreprocessedSongInfo song, out string error))
            {
                failed?.Invoke(error);
                yield break;
            }

            yield return AndroidPreprocessedSongLibrary.Load(song, completed, failed);
        }
    }
}
