/*
 * Derives an arrangement description from four separated stem WAV files: tempo, rule-based section
 * boundaries and labels, per-stem activity per section, and a sparse vocal melody. Analyze reads
 * each stem to mono, reduces it to a normalized RMS curve at 0.5 s steps, estimates BPM from the
 * first stem and melody from the fourth, then trims the curves to a common length. Boundaries are
 * placed near evenly spaced targets sized from the tempo and snapped to peaks of feature change;
 * LabelSections then names each section from its stem means. The per-stem arrays are parallel and
 * index-aligned, so positions 0 and 3 decide which stems get the drum- and vocal-specific steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SpatialBehaviorEngine.Apps.SpatialMusicAndroid
{
    internal static class AndroidOnDeviceMusicAnalyzer
    {
        /// <summary>
        /// All per-stem tables below follow this order. Analyze and LabelSections rely on index 0
        /// being drums and index 3 being vocals.
        /// </summary>
        private static readonly string[] StemNames = { "drums", "bass", "other", "vocals" };
        private static readonly string[] ElementIds = { "drums", "bass", "other-instruments", "lead-vocal" };
        private static readonly string[] StemRoles = { "DrumStem", "BassStem", "OtherStem", "VocalStem" };
        private static readonly string[] InstrumentRoles = { "DrumsPercussion", "Bass", "Accompaniment", "HumanVoice" };
        /// <summary>
        /// Fixed placement and weighting per stem, copied into each element track and event.
        /// </summary>
        private static readonly float[] Azimuth = { -24f, 26f, 58f, 0f };
        private static readonly float[] Elevation = { 0f, -5f, 8f, 2f };
        private static readonly float[] Distance = { 2.7f, 3.0f, 3.5f, 1.55f };
        private static readonly float[] Salience = { 0.86f, 0.72f, 0.68f, 1.0f };
        private static readonly float[] MelodyProminence = { 0.08f, 0.08f, 0.55f, 0.9f };
        /// <summary>
        /// Seconds per feature frame. MeanInterval and BuildBoundaries convert times to frame
        /// indices with it.
        /// </summary>
        private const float FeatureHop = 0.5f;
        /// <summary>
        /// Upper bound on the WAV read buffer, 1 MiB.
        /// </summary>
        private const int ReadBufferBytes = 1024 * 1024;

        /// <summary>
        /// Throws if any stem file cannot be opened, has an unsupported encoding, or has a
        /// different sample rate from the stems read before it.
        /// </summary>
        public static MusicArrangementAnalysis Analyze(string directory, string songId)
        {
            var features = new float[StemNames.Length][];
            int sampleRate = 0, frameCount = 0;
            var bpm = 120f;
            MelodyNoteEvent[] melody = Array.Empty<MelodyNoteEvent>();
            for (var stem = 0; stem < StemNames.Length; stem++)
            {
                var signal = ReadMono(Path.Combine(directory, StemNames[stem] + ".wav"), out var rate);
                if (sampleRate != 0 && rate != sampleRate) throw new InvalidDataException("Separated stems have inconsistent sample rates.");
                // frameCount here is the longest stem length in samples, so the duration follows
                // the longest stem while the features follow the shortest.
                sampleRate = rate; frameCount = Math.Max(frameCount, signal.Length);
                features[stem] = Normalize(FrameRms(signal, rate, FeatureHop));
                if (stem == 0) bpm = EstimateBpm(signal, rate);
                else if (stem == 3) melody = EstimateMelody(signal, rate, frameCount / (float)rate);
            }
            var minimumFrames = features.Min(values => values.Length);
            for (var stem = 0; stem < features.Length; stem++)
                if (features[stem].Length != minimumFrames) Array.Resize(ref features[stem], minimumFrames);
            var duration = frameCount / (float)sampleRate;
            var boundaries = BuildBoundaries(duration, bpm, features, minimumFrames);
            var sectionRows = LabelSections(boundaries, features);
            var sections = new MusicSectionSegment[sectionRows.Count];
            for (var i = 0; i < sectionRows.Count; i++)
            {
                var row = sectionRows[i];
                // emotionalIntensity blends overall section energy with the vocal stem mean,
                // Values[3].
                sections[i] = new MusicSectionSegment { sectionId = "rule-section-" + (i + 1).ToString("00"), sectionType = row.Label, label = "Rule-estimated " + row.Label, startTime = row.Start, duration = row.End - row.Start, energy = Math.Min(1f, row.Energy), emotionalIntensity = Math.Min(1f, 0.68f * row.Energy + 0.32f * row.Values[3]) };
            }
            var elements = new MusicElementTrack[StemNames.Length];
            for (var stem = 0; stem < StemNames.Length; stem++)
            {
                var values = features[stem];
                var onset = new float[values.Length];
                // Onset curve: the positive rise of the normalized RMS from one 0.5 s frame to the
                // next; drops count as 0.
                for (var i = 1; i < values.Length; i++) onset[i] = Math.Max(0f, values[i] - values[i - 1]);
                var peaks = Normalize(onset);
                var events = new MusicElementEvent[sectionRows.Count];
                for (var i = 0; i < sectionRows.Count; i++)
                {
                    var row = sectionRows[i];
                    var energy = MeanInterval(values, row.Start, row.End);
                    // activity reaches its cap of 1 once energy is about 0.74 (1 / 1.35).
                    events[i] = new MusicElementEvent { startTime = row.Start, duration = row.End - row.Start, energy = energy, activity = Math.Min(1f, energy * 1.35f), onsetStrength = MeanInterval(peaks, row.Start, row.End), salience = Salience[stem], melodyProminence = MelodyProminence[stem], confidence = 0.82f };
                }
                elements[stem] = new MusicElementTrack { elementId = ElementIds[stem], stemRole = StemRoles[stem], instrumentRole = InstrumentRoles[stem], preferredAzimuth = Azimuth[stem], preferredElevation = Elevation[stem], preferredDistance = Distance[stem], events = events };
            }
            return new MusicArrangementAnalysis { schemaVersion = 1, analysisId = songId + "-" + AndroidPreprocessedSongLibrary.ProcessorVersion, durationSeconds = duration, bpm = bpm, beatsPerBar = 4, barsPerPhrase = 16, sections = sections, elements = elements, melody = melody };
        }

        /// <summary>
        /// Reads a 16-bit PCM RIFF/WAVE file and averages all channels into one float per frame, in
        /// [-1, 1). The fmt chunk must follow WAVE directly; any chunks between fmt and data are
        /// skipped.
        /// </summary>
        private static float[] ReadMono(string path, out int sampleRate)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Invalid separated WAV file.");
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE" || new string(reader.ReadChars(4)) != "fmt ") throw new InvalidDataException("Invalid separated WAV header.");
                var formatLength = reader.ReadInt32();
                var audioFormat = reader.ReadInt16();
                var channels = reader.ReadInt16();
                // Byte rate and block align are read past and not used.
                sampleRate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16();
                var bits = reader.ReadInt16();
                if (formatLength > 16) reader.ReadBytes(formatLength - 16);
                var marker = new string(reader.ReadChars(4));
                while (marker != "data")
                {
                    // RIFF chunks are padded to an even length, so odd sizes skip one extra byte.
                    var skip = reader.ReadInt32(); reader.BaseStream.Seek(skip + (skip & 1), SeekOrigin.Current);
                    marker = new string(reader.ReadChars(4));
                }
                var bytes = reader.ReadInt32();
                // Encoding checks run only after the data chunk has been found.
                if (audioFormat != 1 || bits != 16 || channels < 1) throw new InvalidDataException("Unsupported separated WAV encoding.");
                var bytesPerFrame = channels * sizeof(short);
                if (bytes <= 0 || bytes % bytesPerFrame != 0) throw new InvalidDataException("Invalid separated WAV data length.");
                var result = new float[bytes / bytesPerFrame];
                var bufferBytes = Math.Min(ReadBufferBytes, Math.Max(bytesPerFrame, bytes));
                // The buffer is cut to a whole number of frames so no frame straddles two reads;
                // with 6-byte frames, 1 MiB becomes 1048572 bytes.
                var buffer = new byte[bufferBytes - bufferBytes % bytesPerFrame];
                var output = 0; var remaining = bytes;
                while (remaining > 0)
                {
                    var count = Math.Min(buffer.Length, remaining);
                    ReadExactly(reader.BaseStream, buffer, count);
                    for (var offset = 0; offset < count; offset += bytesPerFrame)
                    {
                        var sum = 0;
                        for (var channel = 0; channel < channels; channel++)
                        {
                            var index = offset + channel * 2;
                            // Assembles a little-endian signed 16-bit sample.
                            sum += (short)(buffer[index] | (buffer[index + 1] << 8));
                        }
                        // Example: stereo samples 32767 and -32768 sum to -1, giving -1/65536.
                        result[output++] = sum / (channels * 32768f);
                    }
                    remaining -= count;
                }
                return result;
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive. A
        /// zero-byte read means the data is shorter than its header claims.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int count)
        {
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) throw new EndOfStreamException("The separated WAV data ended unexpectedly.");
                offset += read;
            }
        }

        /// <summary>
        /// Computes RMS over non-overlapping hops and drops any trailing partial hop. At 44100 Hz
        /// and 0.5 s, a hop is 22050 samples. A signal shorter than one hop yields a single zero.
        /// </summary>
        private static float[] FrameRms(float[] signal, int sampleRate, float hopSeconds)
        {
            var hop = Math.Max(1, (int)(sampleRate * hopSeconds));
            int frames = signal.Length / hop;
            if (frames <= 0) return new float[1];
            var result = new float[frames];
            for (var frame = 0; frame < frames; frame++)
            {
                double energy = 0; var start = frame * hop;
                for (var i = 0; i < hop; i++) energy += signal[start + i] * signal[start + i];
                // The 1e-10 term floors silent frames at 1e-5.
                result[frame] = (float)Math.Sqrt(energy / hop + 1e-10);
            }
            return result;
        }

        /// <summary>
        /// Scales by the 95th percentile and clamps to [0, 1], so roughly the loudest 5% of frames
        /// saturate at 1. The 1e-7 floor avoids dividing by zero on silent input.
        /// </summary>
        private static float[] Normalize(float[] values)
        {
            if (values.Length == 0) return values;
            var scale = Percentile(values, 95f);
            var result = new float[values.Length];
            for (var i = 0; i < values.Length; i++) result[i] = Math.Max(0f, Math.Min(1f, values[i] / Math.Max(scale, 0.0000001f)));
            return result;
        }

        /// <summary>
        /// Estimates tempo from the autocorrelation of a mean-removed onset curve at 50 ms steps.
        /// Lags 6 to 20 cover 60/(lag * 0.05) = 200 down to 60 BPM. Each score is weighted between
        /// 0.92 and 1.0, peaking at 125 BPM: lag 10 gives 120 BPM with weight 0.92 + 0.08 * 0.96 =
        /// 0.9968.
        /// </summary>
        private static float EstimateBpm(float[] drums, int sampleRate)
        {
            var hopSeconds = 0.05f;
            var envelope = FrameRms(drums, sampleRate, hopSeconds);
            var onset = new float[envelope.Length]; double mean = 0;
            for (var i = 1; i < envelope.Length; i++) { onset[i] = Math.Max(0f, envelope[i] - envelope[i - 1]); mean += onset[i]; }
            mean /= Math.Max(1, onset.Length);
            for (var i = 0; i < onset.Length; i++) onset[i] -= (float)mean;
            var minLag = Math.Max(1, (int)Math.Round(60.0 / 190.0 / hopSeconds));
            var maxLag = Math.Min(onset.Length - 1, (int)Math.Round(60.0 / 60.0 / hopSeconds));
            // Audio too short for the lag range falls back to 120 BPM.
            if (maxLag <= minLag) return 120f;
            double best = double.NegativeInfinity; var bestLag = minLag;
            for (var lag = minLag; lag <= maxLag; lag++)
            {
                double score = 0;
                for (var i = lag; i < onset.Length; i++) score += onset[i] * onset[i - lag];
                var candidate = 60f / (lag * hopSeconds);
                score *= 0.92 + 0.08 * Math.Max(0d, 1d - Math.Abs(candidate - 125d) / 125d);
                if (score > best) { best = score; bestLag = lag; }
            }
            var result = 60f / (bestLag * hopSeconds);
            // Slow results are doubled (lag 16 gives 75, reported as 150), then clamped to
            // 60..190.
            if (result < 82f) result *= 2f;
            return Math.Max(60f, Math.Min(190f, result));
        }

        /// <summary>
        /// Mutable row filled by LabelSections: time span, per-stem means, their average and the
        /// label.
        /// </summary>
        private sealed class SectionRow { public float Start, End; public float[] Values; public float Energy; public string Label; }

        /// <summary>
        /// Target section length is 3840 / bpm seconds, i.e. 64 beats, clamped to 18..34 s, with at
        /// least three sections. Example: 200 s at 120 BPM gives 32 s, then round(6.25) = 6
        /// sections of 33.3 s each.
        /// </summary>
        private static List<float> BuildBoundaries(float duration, float bpm, float[][] features, int frameCount)
        {
            var seconds = Math.Max(18f, Math.Min(34f, 3840f / Math.Max(bpm, 1f)));
            var count = Math.Max(3, (int)Math.Round(duration / seconds));
            var interval = duration / count;
            var novelty = new float[Math.Max(1, frameCount)];
            for (var frame = 1; frame < frameCount; frame++)
            {
                double sum = 0;
                for (var feature = 0; feature < features.Length; feature++)
                {
                    var value = features[feature][frame] - features[feature][frame - 1];
                    sum += value * value;
                }
                // Novelty is the Euclidean size of the change across all stem curves between
                // consecutive frames.
                novelty[frame] = (float)Math.Sqrt(sum);
            }
            var boundaries = new List<float> { 0f };
            for (var i = 1; i < count; i++)
            {
                var target = i * interval;
                // Searches within 5 s of each even target, or 22% of the interval if smaller. At
                // 33.3 s intervals, the first target covers frames 56..76.
                var radius = Math.Min(5f, interval * 0.22f);
                var first = Math.Max(1, (int)((target - radius) / FeatureHop));
                var last = Math.Min(novelty.Length - 1, (int)((target + radius) / FeatureHop));
                var best = (int)(target / FeatureHop);
                if (last >= first) { best = first; for (var j = first + 1; j <= last; j++) if (novelty[j] > novelty[best]) best = j; }
                var value = best * FeatureHop;
                // Keeps boundaries at least 8 s apart and no later than 8 s before the end. Max is
                // applied last, so the 8 s spacing wins when both cannot hold.
                boundaries.Add(Math.Max(boundaries[boundaries.Count - 1] + 8f, Math.Min(value, duration - 8f)));
            }
            boundaries.Add(duration); return boundaries;
        }

        /// <summary>
        /// Labels come from ranks within the song: percentiles of a weighted score (energy 0.42,
        /// vocals 0.34, drums 0.24) and of the vocal and energy means.
        /// </summary>
        private static List<SectionRow> LabelSections(List<float> boundaries, float[][] features)
        {
            var rows = new List<SectionRow>();
            for (var i = 0; i + 1 < boundaries.Count; i++)
            {
                var values = new float[features.Length]; float total = 0;
                for (var stem = 0; stem < features.Length; stem++) { values[stem] = MeanInterval(features[stem], boundaries[i], boundaries[i + 1]); total += values[stem]; }
                rows.Add(new SectionRow { Start = boundaries[i], End = boundaries[i + 1], Values = values, Energy = total / features.Length });
            }
            var energy = new float[rows.Count]; var vocals = new float[rows.Count]; var score = new float[rows.Count];
            for (var i = 0; i < rows.Count; i++) { energy[i] = rows[i].Energy; vocals[i] = rows[i].Values[3]; score[i] = 0.42f * energy[i] + 0.34f * vocals[i] + 0.24f * rows[i].Values[0]; }
            // When there are more than two rows, the chorus threshold ignores the first and last
            // rows, which can never be choruses.
            var chorusThreshold = Percentile(rows.Count > 2 ? Slice(score, 1, rows.Count - 1) : score, 62f);
            var vocalThreshold = Percentile(vocals, 42f);
            var chorus = new HashSet<int> { };
            for (var i = 1; i < rows.Count - 1; i++) if (score[i] >= chorusThreshold && vocals[i] >= vocalThreshold) chorus.Add(i);
            // With more than four rows and no chorus found, the best-scoring interior row is made
            // the chorus.
            if (rows.Count > 4 && chorus.Count == 0) { var best = 1; for (var i = 2; i < rows.Count - 1; i++) if (score[i] > score[best]) best = i; chorus.Add(best); }
            var raw = new string[rows.Count];
            for (var i = 0; i < raw.Length; i++) raw[i] = "Verse";
            raw[0] = vocals[0] < Percentile(vocals, 55f) ? "Intro" : "Opening";
            raw[raw.Length - 1] = energy[energy.Length - 1] <= Percentile(energy, 60f) ? "Outro" : "Finale";
            for (var i = 1; i < rows.Count - 1; i++)
            {
                // Precedence: Chorus, then PreChorus (the next row is a chorus and this one is no
                // louder), then Instrumental; anything else stays Verse.
                if (chorus.Contains(i)) raw[i] = "Chorus";
                else if (chorus.Contains(i + 1) && energy[i] <= energy[i + 1]) raw[i] = "PreChorus";
                else if (vocals[i] < Math.Max(0.12f, Percentile(vocals, 25f))) raw[i] = "Instrumental";
            }
            var lastChorus = -1;
            foreach (var index in chorus) lastChorus = Math.Max(lastChorus, index);
            // Only the first Verse after the last chorus becomes Bridge.
            for (var i = 1; i < rows.Count - 1; i++) if (raw[i] == "Verse" && i > lastChorus && lastChorus >= 0) { raw[i] = "Bridge"; break; }
            var counts = new Dictionary<string, int>();
            for (var i = 0; i < rows.Count; i++)
            {
                // A per-type counter numbers labels in time order (Verse 1, Verse 2, ...); Intro,
                // Bridge and the other end labels stay unnumbered.
                var type = raw[i]; counts.TryGetValue(type, out var index); index++; counts[type] = index;
                var label = type;
                if (type == "Verse" || type == "Chorus" || type == "PreChorus" || type == "Instrumental") label += " " + index;
                // The last chorus is renamed only when it is at least the second chorus.
                if (type == "Chorus" && i == lastChorus && index > 1) label = "Final Chorus";
                rows[i].Label = label;
            }
            return rows;
        }

        /// <summary>
        /// Detects pitch in an 80 ms window every 200 ms, searching 75 to 900 Hz. At 44100 Hz that
        /// means 3528-sample windows, a hop of 8820 and lags 49 to 588.
        /// </summary>
        private static MelodyNoteEvent[] EstimateMelody(float[] vocals, int sampleRate, float duration)
        {
            var windowLength = (int)(sampleRate * 0.08f); var hop = (int)(sampleRate * 0.2f);
            var minLag = (int)(sampleRate / 900f); var maxLag = (int)(sampleRate / 75f); var result = new List<MelodyNoteEvent>();
            for (var start = 0; start < Math.Max(0, vocals.Length - windowLength); start += hop)
            {
                if (!AndroidHtdemucsFft.TryEstimatePitch(vocals, start, windowLength, minLag, maxLag,
                        out var lag, out var confidence, out var rms)) continue;
                // Quiet or weakly periodic windows are skipped.
                if (rms < 0.004f || confidence < 0.32f) continue;
                // MIDI = 69 + 12 log2(f / 440) with f = rate / lag; lag 100 at 44100 Hz gives 441
                // Hz, which rounds to 69.
                var midi = (int)Math.Round(69 + 12 * Math.Log(sampleRate / (lag * 440.0), 2));
                // Keeps only notes in MIDI 36..96.
                if (midi < 36 || midi > 96) continue;
                var time = start / (float)sampleRate;
                // Each note lasts one hop (0.2 s), cut off at the track end. Strength reaches 1 at
                // an rms of 0.05.
                result.Add(new MelodyNoteEvent { startTime = time, duration = Math.Min(0.20f, duration - time), midiNote = midi, strength = Math.Min(1f, rms * 20f), confidence = Math.Min(1f, confidence) });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Averages the frames covering [start, end), with end rounded up and at least one frame
        /// used. Example: 10 to 20.3 s averages frames 20..40.
        /// </summary>
        private static float MeanInterval(float[] values, float start, float end)
        {
            if (values.Length == 0) return 0f;
            var first = Math.Max(0, Math.Min(values.Length - 1, (int)(start / FeatureHop)));
            var last = Math.Max(first + 1, Math.Min(values.Length, (int)Math.Ceiling(end / FeatureHop)));
            double sum = 0; for (var i = first; i < last; i++) sum += values[i];
            return (float)(sum / (last - first));
        }

        /// <summary>
        /// Interpolates linearly between sorted neighbours on a copy; empty input gives 0. Example:
        /// 5 values at the 62nd percentile sits at position 2.48.
        /// </summary>
        private static float Percentile(float[] source, float percentile)
        {
            if (source == null || source.Length == 0) return 0f;
            var values = (float[])source.Clone(); Array.Sort(values);
            var value = (values.Length - 1) * percentile / 100d;
            var lower = (int)Math.Floor(value); var upper = (int)Math.Ceiling(value);
            if (lower == upper) return values[lower];
            return (float)(values[lower] + (values[upper] - values[lower]) * (value - lower));
        }

        /// <summary>
        /// Copies the range [start, end).
        /// </summary>
        private static float[] Slice(float[] source, int start, int end)
        {
            var result = new float[Math.Max(0, end - start)];
            Array.Copy(source, start, result, 0, result.Length);
            return result;
        }

    }
}
