using System.Collections;
using System.Collections.Generic;
using System.IO;
using SpatialBehaviorEngine.Apps.SpatialMusicDesktop;
using SpatialBehaviorEngine.SpatialMusic;
using UnityEngine;

namespace SpatialMusicPlayer
{
    /// <summary>
    /// Processed-song folders (manifest.json, analysis.json, four WAV stems): installs them through the project's own
    /// song loader, and writes a small generated one for tries and tests, analysed as the separation worker does.
    /// </summary>
    public static class SongFolders
    {
        public static readonly string[] ElementIds = SeparationWorker.Program.ElementIds;
        public static readonly string[] StemFiles = SeparationWorker.Program.StemFiles;

        /// <summary>The songs of --song that the loader takes; a folder it refuses is reported with its error.</summary>
        public static RealSongCatalogEntry[] Install(SceneOptions options)
        {
            var songs = new List<RealSongCatalogEntry>();
            foreach (string folder in options.SongFolders)
            {
                RealSongCatalogEntry song = Load(folder, out string error);
                if (song != null)
                {
                    songs.Add(song);
                }
                else
                {
                    Debug.LogError("Song folder " + folder + " was not installed: " + error, null);
                }
            }

            return songs.ToArray();
        }

        /// <summary>Loads a folder with the desktop app's song loader; null, with the loader's error, when it refuses it.</summary>
        public static RealSongCatalogEntry Load(string folder, out string error)
        {
            RealSongCatalogEntry loaded = null;
            string failure = null;
            RunToEnd(SpatialMusicRuntimeSongLoader.Load(Path.Combine(folder, "manifest.json"), entry => loaded = entry, message => failure = message));
            error = failure;
            return loaded;
        }

        /// <summary>Runs a coroutine to its end at once: the loader's requests for local files are done as they are sent.</summary>
        public static void RunToEnd(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator nested)
                {
                    RunToEnd(nested);
                }
            }
        }

        /// <summary>Writes a generated song: a tone, clicks, a low tone and a chord as the four stems, with its analysis.</summary>
        public static string Write(string folder, string songId = "generated-song", string displayName = "Generated Song", float seconds = 8f, int rate = 22050)
        {
            Directory.CreateDirectory(folder);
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
                        1 => beat < 0.05f ? 0.6f * Mathf.Sin(2f * Mathf.PI * 3000f * t) * (1f - beat * 20f) : 0f,
                        2 => 0.5f * Mathf.Sin(2f * Mathf.PI * 55f * t),
                        _ => 0.15f * (Mathf.Sin(2f * Mathf.PI * 330f * t) + Mathf.Sin(2f * Mathf.PI * 660f * t)),
                    };
                }

                WriteWav(Path.Combine(folder, StemFiles[stem]), samples, rate);
            }

            SeparationWorker.Program.WriteAnalysisAndManifest(folder, songId, displayName, "generated");
            return folder;
        }

        public static void WriteWav(string path, float[] samples, int rate) => SeparationWorker.WaveFile.Write(path, samples, rate, 1);
    }
}
