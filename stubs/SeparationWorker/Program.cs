// Stand-in for the desktop app's local htdemucs separation worker, a separate program. It speaks the desktop
// processor's JSON-line protocol on standard input and output. No separation model exists here: each song is split
// into four stems by frequency bands, written as 16-bit 44.1 kHz stereo WAV with the project's own analysis and the
// manifest that the song library reads.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SpatialBehaviorEngine.Apps.SpatialMusicAndroid;
using SpatialBehaviorEngine.Apps.SpatialMusicDesktop;
using UnityEngine;
using UnityEngine.Networking;

namespace SeparationWorker
{
    public static class Program
    {
        private const int SampleRate = 44100;
        public static readonly string[] StemFiles = { "vocals.wav", "drums.wav", "bass.wav", "other.wav" };
        public static readonly string[] ElementIds = { "lead-vocal", "drums", "bass", "other-instruments" };

        [Serializable]
        private sealed class Job
        {
            public string type = string.Empty;
            public string jobId = string.Empty;
            public string sourcePath = string.Empty;
            public string cacheDirectory = string.Empty;
            public string manifestPath = string.Empty;
        }

        public static int Main()
        {
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            Send("worker_warming", null, 0f, "Warming up the local separation engine…");
            Send("worker_ready", null, 0f, "The local separation engine is ready.");
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                Job job;
                try
                {
                    job = JsonUtility.FromJson<Job>(line);
                }
                catch (ArgumentException exception)
                {
                    Console.Error.WriteLine("Unreadable job: " + exception.Message);
                    continue;
                }

                if (job != null && job.type == "job")
                {
                    Run(job);
                }
            }

            return 0;
        }

        private static void Run(Job job)
        {
            string title = Path.GetFileNameWithoutExtension(job.sourcePath);
            Send("job_warming", job.jobId, 0.02f, "Preparing " + title + "…");
            string error = "the file does not exist.";
            AudioClip clip = File.Exists(job.sourcePath) ? AudioDecoder.Load(job.sourcePath, AudioDecoder.FromExtension(job.sourcePath), out error) : null;
            if (clip == null)
            {
                Send("job_failed", job.jobId, 0f, null, "Could not decode " + Path.GetFileName(job.sourcePath) + ": " + error);
                return;
            }

            try
            {
                Send("job_progress", job.jobId, 0.1f, "Decoded " + title + ".");
                float[][] mix = ToStereo44k(clip);
                Send("job_progress", job.jobId, 0.3f, "Separating vocals, drums, bass, and instruments…");
                string songId = MakeSongId(title, job.sourcePath);
                string folder = Directory.CreateDirectory(Path.Combine(job.cacheDirectory, songId)).FullName;
                float[][][] stems = SplitBands(mix);
                for (int stem = 0; stem < stems.Length; stem++)
                {
                    WaveFile.Write(Path.Combine(folder, StemFiles[stem]), Interleave(stems[stem]), SampleRate, 2);
                    Send("job_progress", job.jobId, 0.4f + 0.1f * stem, "Writing " + StemFiles[stem] + "…");
                }

                Send("job_progress", job.jobId, 0.85f, "Analyzing separated stems…");
                string manifestPath = WriteAnalysisAndManifest(folder, songId, title, new FileInfo(job.sourcePath).Length + "-" + File.GetLastWriteTimeUtc(job.sourcePath).Ticks);
                var completed = new SpatialMusicProcessorEvent { type = "job_completed", jobId = job.jobId, progress = 1f, message = "Separated " + title + ".", manifestPath = manifestPath };
                if (!string.IsNullOrEmpty(job.manifestPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(job.manifestPath));
                    File.WriteAllText(job.manifestPath, JsonUtility.ToJson(completed, true));
                }

                Console.Out.WriteLine(JsonUtility.ToJson(completed));
                Console.Out.Flush();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException)
            {
                Send("job_failed", job.jobId, 0f, null, "Separation failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Analyses the stems with the project's own analyzer and writes analysis.json and manifest.json as the song
        /// library reads them; returns the manifest's path.
        /// </summary>
        public static string WriteAnalysisAndManifest(string folder, string songId, string displayName, string fingerprint)
        {
            File.WriteAllText(Path.Combine(folder, "analysis.json"), JsonUtility.ToJson(AndroidOnDeviceMusicAnalyzer.Analyze(folder, songId), true));
            var manifest = new AndroidProcessedSongManifest
            {
                schemaVersion = 1,
                processorVersion = AndroidPreprocessedSongLibrary.ProcessorVersion,
                separationModel = AndroidPreprocessedSongLibrary.SeparationModel,
                songId = songId,
                displayName = displayName,
                sourceFingerprint = fingerprint,
                stems = new AndroidProcessedStemManifest[StemFiles.Length]
            };
            for (int stem = 0; stem < StemFiles.Length; stem++)
            {
                manifest.stems[stem] = new AndroidProcessedStemManifest { elementId = ElementIds[stem], file = StemFiles[stem] };
            }

            string manifestPath = Path.Combine(folder, "manifest.json");
            File.WriteAllText(manifestPath, JsonUtility.ToJson(manifest, true));
            return manifestPath;
        }

        private static void Send(string type, string jobId, float progress, string message, string error = "")
        {
            var processorEvent = new SpatialMusicProcessorEvent { type = type, jobId = jobId ?? string.Empty, progress = progress, message = message ?? string.Empty, error = error };
            Console.Out.WriteLine(JsonUtility.ToJson(processorEvent));
            Console.Out.Flush();
        }

        private static float[][] ToStereo44k(AudioClip clip)
        {
            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            int frames = (int)((long)clip.samples * SampleRate / clip.frequency);
            var stereo = new[] { new float[frames], new float[frames] };
            double ratio = (double)clip.frequency / SampleRate;
            for (int frame = 0; frame < frames; frame++)
            {
                double position = frame * ratio;
                int index = Math.Min(clip.samples - 1, (int)position);
                int next = Math.Min(clip.samples - 1, index + 1);
                float blend = (float)(position - index);
                for (int channel = 0; channel < 2; channel++)
                {
                    int source = Math.Min(channel, clip.channels - 1);
                    float a = data[index * clip.channels + source];
                    float b = data[next * clip.channels + source];
                    stereo[channel][frame] = a + (b - a) * blend;
                }
            }

            return stereo;
        }

        /// <summary>Splits by one-pole crossovers at 150, 2500 and 7000 Hz: bass, vocals, other and drums sum to the mix.</summary>
        private static float[][][] SplitBands(float[][] mix)
        {
            float[][][] stems = new float[4][][];
            for (int stem = 0; stem < 4; stem++)
            {
                stems[stem] = new[] { new float[mix[0].Length], new float[mix[0].Length] };
            }

            for (int channel = 0; channel < 2; channel++)
            {
                float[] rest = (float[])mix[channel].Clone();
                stems[2][channel] = LowPass(rest, 150f);
                Subtract(rest, stems[2][channel]);
                stems[0][channel] = LowPass(rest, 2500f);
                Subtract(rest, stems[0][channel]);
                stems[3][channel] = LowPass(rest, 7000f);
                Subtract(rest, stems[3][channel]);
                stems[1][channel] = rest;
            }

            return stems;
        }

        private static float[] LowPass(float[] input, float cutoff)
        {
            float a = 1f - (float)Math.Exp(-2d * Math.PI * cutoff / SampleRate);
            var output = new float[input.Length];
            float state = 0f;
            for (int i = 0; i < input.Length; i++)
            {
                state += a * (input[i] - state);
                output[i] = state;
            }

            return output;
        }

        private static void Subtract(float[] values, float[] part)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] -= part[i];
            }
        }

        private static float[] Interleave(float[][] channels)
        {
            var result = new float[channels[0].Length * 2];
            for (int frame = 0; frame < channels[0].Length; frame++)
            {
                result[frame * 2] = channels[0][frame];
                result[frame * 2 + 1] = channels[1][frame];
            }

            return result;
        }

        private static string MakeSongId(string title, string sourcePath)
        {
            var id = new StringBuilder();
            foreach (char character in title.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(character))
                {
                    id.Append(character);
                }
                else if (id.Length > 0 && id[id.Length - 1] != '-')
                {
                    id.Append('-');
                }
            }

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(sourcePath)));
            string stem = id.ToString().Trim('-');
            return (stem.Length == 0 ? "song" : stem.Substring(0, Math.Min(48, stem.Length))) + "-" + Convert.ToHexString(hash, 0, 5).ToLowerInvariant();
        }
    }

    /// <summary>16-bit PCM WAV files.</summary>
    public static class WaveFile
    {
        public static void Write(string path, float[] interleaved, int sampleRate, int channels)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + interleaved.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(interleaved.Length * 2);
                foreach (float sample in interleaved)
                {
                    writer.Write((short)Math.Round(Math.Max(-1f, Math.Min(1f, sample)) * short.MaxValue));
                }
            }
        }
    }
}
