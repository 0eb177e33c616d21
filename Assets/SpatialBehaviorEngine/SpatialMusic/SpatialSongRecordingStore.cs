/*
 * Defines the JSON-serializable shape of a spatial song recording and writes it to disk. A
 * recording holds song metadata, a list of per-component frames and any custom trajectories.
 * TrySave builds a file name from the sanitized song name and a UTC timestamp, places it under a
 * folder in Application.persistentDataPath, and passes it to TrySaveTo. TrySaveTo makes the path
 * absolute, makes sure it ends in .json, creates the parent folder and writes indented JSON.
 * I/O-related exceptions are caught and returned as false with an error message.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>
    /// One recorded sample: a component's world position and its labelled behavior settings at a
    /// song time.
    /// </summary>
    [Serializable]
    public class SpatialSongRecordedFrame
    {
        public float songTime;
        public string componentId;
        public Vector3 worldPosition;
        public string trajectory;
        public float localIntensity;
        public float baseSpeed;
        public string speedEvolution;
        public string correlation;
    }

    [Serializable]
    public class SpatialSongPerformanceRecording
    {
        public int schemaVersion = 1;
        public string songId;
        public string songName;
        public string createdAtUtc;
        public float bpm;
        public List<SpatialSongRecordedFrame> frames = new List<SpatialSongRecordedFrame>();
        public RealSongCustomTrajectoryData[] customTrajectories = new RealSongCustomTrajectoryData[0];
    }

    public sealed class PersistentSpatialMusicRecordingStore : ISpatialMusicRecordingStore
    {
        public bool TrySave(SpatialSongPerformanceRecording recording, out string path, out string error)
        {
            if (recording == null) { path = string.Empty; error = "No spatial music recording is available."; return false; }
            string directory = Path.Combine(Application.persistentDataPath, "SpatialMusicRecordings");

            string safeName = Sanitize(recording.songName);
            // The timestamp has one-second resolution, so two saves of the same song within one
            // second target the same file, and File.WriteAllText overwrites it.
            string fileName = safeName + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".json";
            return TrySaveTo(recording, Path.Combine(directory, fileName), out path, out error);
        }

        public bool TrySaveTo(SpatialSongPerformanceRecording recording, string destinationPath, out string path, out string error)
        {
            path = string.Empty;
            error = string.Empty;

            if (recording == null)
            {
                error = "No spatial music recording is available.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                error = "Choose a destination for the spatial song.";
                return false;
            }

            try
            {
                // A relative path is resolved against the process's current directory. Malformed
                // paths throw exceptions that are caught below.
                path = Path.GetFullPath(destinationPath);
                // The extension is added, not replaced. For example, "song" becomes "song.json"
                // and "song.txt" becomes "song.txt.json".
                if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)) path += ".json";
                string directory = Path.GetDirectoryName(path);
                // A root path such as a drive root has no parent directory name, so it is
                // rejected.
                if (string.IsNullOrEmpty(directory))
                {
                    error = "The selected destination has no parent folder.";
                    path = string.Empty;
                    return false;
                }

                // If the folder already exists, this call does nothing.
                Directory.CreateDirectory(directory);
                File.WriteAllText(path, JsonUtility.ToJson(recording, true));
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is NotSupportedException || exception is ArgumentException)
            {
                error = exception.Message;
                path = string.Empty;
                return false;
            }
        }

        static string Sanitize(string value)
        {
            value = value ?? string.Empty;
            // Each character that is invalid in a file name on the current platform becomes an
            // underscore. A null, empty or whitespace-only name falls back to "spatial_song".
            foreach (char character in Path.GetInvalidFileNameChars()) value = value.Replace(character, '_');
            return string.IsNullOrWhiteSpace(value) ? "spatial_song" : value;
        }
    }
}
