namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>
    /// Abstraction boundary for saving a performance recording.
    /// </summary>
    public interface ISpatialMusicRecordingStore
    {
        /// <summary>
        /// The recorder reads path only on success and error only on failure.
        /// </summary>
        bool TrySave(SpatialSongPerformanceRecording recording, out string path, out string error);

        bool TrySaveTo(SpatialSongPerformanceRecording recording, string destinationPath, out string path, out string error);
    }
}
