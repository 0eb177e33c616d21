/*
 * Defines a timed clip that wraps a SpatialBehavior, and a serializable sequence of clips with a
 * JSON round-trip through Unity's JsonUtility and file save and load. ClampValues runs before
 * every serialization and after every deserialization. That replaces nulls, floors negatives and
 * pushes each clip's timing into its behavior and trajectory. The file methods return false
 * instead of throwing for the exception types they catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class SpatialBehaviorClip
    {
        public string clipId = string.Empty;
        public float startTime;
        public float duration;
        public SpatialBehavior behavior = new SpatialBehavior();

        /// <summary>
        /// The clip's times are authoritative: they overwrite the start time and duration on the
        /// behavior and its trajectory.
        /// </summary>
        public void ClampValues()
        {
            startTime = Math.Max(0f, startTime);
            duration = Math.Max(0f, duration);

            if (behavior == null)
            {
                behavior = new SpatialBehavior();
            }

            behavior.startTime = startTime;
            behavior.duration = duration;
            if (behavior.trajectory != null)
            {
                behavior.trajectory.startTime = startTime;
                behavior.trajectory.duration = duration;
            }
            behavior.ClampValues();
        }
    }

    [Serializable]
    public class SpatialBehaviorSequence
    {
        public string title = "Untitled Spatial Behavior Sequence";
        public string author = string.Empty;
        public string createdAt = string.Empty;
        public float bpm = 120f;
        public string notes = string.Empty;
        public List<SpatialBehaviorClip> behaviors = new List<SpatialBehaviorClip>();

        public static SpatialBehaviorSequence Create(string title, string author = "")
        {
            return new SpatialBehaviorSequence
            {
                title = title ?? string.Empty,
                author = author ?? string.Empty,
                createdAt = DateTime.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// Clamps this object in place before serializing it.
        /// </summary>
        public string ToJson(bool prettyPrint = true)
        {
            ClampValues();
            return JsonUtility.ToJson(this, prettyPrint);
        }

        public static SpatialBehaviorSequence FromJson(string json)
        {
            // Null, empty or whitespace input yields a default sequence rather than an error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new SpatialBehaviorSequence();
            }

            SpatialBehaviorSequence sequence = JsonUtility.FromJson<SpatialBehaviorSequence>(json) ?? new SpatialBehaviorSequence();
            sequence.ClampValues();
            return sequence;
        }

        public bool SaveToFile(string path, bool prettyPrint = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the current directory.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(path, ToJson(prettyPrint));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        public static bool TryLoadFromFile(string path, out SpatialBehaviorSequence sequence)
        {
            // Assigned before anything can fail, so a false result still hands back an empty
            // default sequence.
            sequence = new SpatialBehaviorSequence();
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return false;
                }

                sequence = FromJson(File.ReadAllText(path));
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Null clips are replaced, not removed, so the list keeps its count and indices.
        /// </summary>
        public void ClampValues()
        {
            title = title ?? string.Empty;
            author = author ?? string.Empty;
            createdAt = createdAt ?? string.Empty;
            notes = notes ?? string.Empty;
            bpm = Mathf.Max(0f, bpm);

            if (behaviors == null)
            {
                behaviors = new List<SpatialBehaviorClip>();
            }

            for (int i = 0; i < behaviors.Count; i++)
            {
                if (behaviors[i] == null)
                {
                    behaviors[i] = new SpatialBehaviorClip();
                }
                behaviors[i].ClampValues();
            }
        }
    }
}
