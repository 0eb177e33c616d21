using System;
using System.Collections.Generic;
using System.IO;
using SpatialBehaviorEngine;
using SpatialBehaviorEngine.Apps.SpatialMusicAndroid;
using SpatialBehaviorEngine.SpatialMusic;
using UnityEngine;
using UnityEngine.Networking;

namespace SpatialMusicPlayer
{
    /// <summary>
    /// Processed-song folders (manifest.json, analysis.json, four WAV stems): loads one as an installed song
    /// would be imported into the project, and writes a small generated one for tries and tests.
    /// </summary>
    public static class SongFolders
    {
        public static readonly string[] ElementIds = SeparationWorker.Program.ElementIds;
        public static readonly string[] StemFiles = SeparationWorker.Program.StemFiles;

        public static RealSongCatalogEntry Load(string folder)
        {
            var manifest = JsonUtility.FromJson<AndroidProcessedSongManifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            var stems = new List<RealSongStemAsset>();
            foreach (AndroidProcessedStemManifest stem in manifest.stems)
            {
                string path = Path.Combine(folder, stem.file);
                AudioClip clip = File.Exists(path) ? AudioDecoder.Load(path, AudioType.WAV, out _) : null;
                if (clip != null)
                {
                    clip.name = manifest.displayName + " - " + stem.elementId;
                    stems.Add(new RealSongStemAsset { elementId = stem.elementId, clip = clip });
                }
            }

            return new RealSongCatalogEntry
            {
                songId = manifest.songId,
                displayName = manifest.displayName,
                analysisJson = new TextAsset(File.ReadAllText(Path.Combine(folder, manifest.analysisFile))) { name = manifest.songId + "-analysis" },
                stems = stems.ToArray()
            };
        }

        /// <summary>Writes a generated song: a tone, clicks, a low tone and a chord as the four stems, with its analysis.</summary>
        public static string Write(string folder, string songId = "generated-song", string displayName = "Generated Song", float seconds = 8f)
        {
            Directory.CreateDirectory(folder);
            const int rate = 22050;
            int frames = (int)(seconds * rate);
            for (int stem = 0; stem < 4; stem++)
            {
                var samples = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float t = (float)i / rate;
                    float beat = Mathf.Repeat(t * 2f, 1f);
                    samples[i] = stem switch
                    {
                        0 => 0.3f * Mathf.Sin(2f * Mathf.PI * (440f + 6f * Mathf.Sin(t * 30f)) * t),
                        1 => beat < 0.05f ? 0.6f * Mathf.Sin(i * 2.3f) * (1f - beat * 20f) : 0f,
                        2 => 0.5f * Mathf.Sin(2f * Mathf.PI * 55f * t),
                        _ => 0.15f * (Mathf.Sin(2f * Mathf.PI * 330f * t) + Mathf.Sin(2f * Mathf.PI * 660f * t)),
                    };
                }

                WriteWav(Path.Combine(folder, StemFiles[stem]), samples, rate);
            }

            File.WriteAllText(Path.Combine(folder, "analysis.json"), JsonUtility.ToJson(Analysis(songId, seconds), true));
            SeparationWorker.Program.WriteManifest(folder, songId, displayName, "generated");
            return folder;
        }

        private static MusicArrangementAnalysis Analysis(string songId, float seconds)
        {
            string[] names = { "Intro", "Verse", "Chorus", "Outro" };
            var sections = new MusicSectionSegment[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                sections[i] = new MusicSectionSegment { sectionId = names[i].ToLowerInvariant(), sectionType = names[i], label = names[i], startTime = seconds * i / 4f, duration = seconds / 4f, energy = i == 2 ? 0.9f : 0.5f };
            }

            string[] roles = { "Vocal", "Drums", "Bass", "Other" };
            var elements = new MusicElementTrack[4];
            for (int i = 0; i < 4; i++)
            {
                elements[i] = new MusicElementTrack
                {
                    elementId = ElementIds[i],
                    stemRole = roles[i],
                    instrumentRole = roles[i],
                    preferredAzimuth = new[] { 0f, -30f, 15f, 40f }[i],
                    events = new[] { new MusicElementEvent { startTime = 0f, duration = seconds, energy = 0.7f, activity = 0.9f, onsetStrength = i == 1 ? 0.8f : 0.2f, melodyProminence = i == 0 ? 0.9f : 0.1f } }
                };
            }

            return new MusicArrangementAnalysis
            {
                analysisId = songId + "-analysis",
                bpm = 120f,
                durationSeconds = seconds,
                sections = sections,
                elements = elements,
                melody = new[] { new MelodyNoteEvent { startTime = 0f, duration = seconds, midiNote = 69, strength = 0.8f } }
            };
        }

        public static void WriteWav(string path, float[] samples, int rate) => SeparationWorker.WaveFile.Write(path, samples, rate, 1);
    }
}
