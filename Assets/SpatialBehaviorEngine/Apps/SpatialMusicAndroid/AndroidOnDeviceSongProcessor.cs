/*
 * Turns a song from the phone's library into four separated stereo WAV stems, plus analysis and
 * manifest files, under the app's persistent data folder. The Process coroutine runs on Unity's
 * main thread. It returns a cached result when one exists, decodes the clip, resamples it chunk by
 * chunk into one planar stereo buffer, then hands that buffer to a background task. The task
 * normalizes the mix, extracts the bundled model, runs the network on overlapping fixed-size
 * segments, blends the overlaps with triangular weights and streams the stems to disk. It then
 * renames a temporary folder into place. Progress flows back only through a shared WorkerState
 * that the coroutine polls once per frame, and one instance runs only one Process at a time.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace SpatialBehaviorEngine.Apps.SpatialMusicAndroid
{
    /// <summary>
    /// Runs the complete htdemucs_core separation graph on the phone and writes the normal processed-song cache.
    /// It deliberately performs one eight-second inference at a time, so peak audio memory is independent of song length.
    /// </summary>
    public sealed class AndroidOnDeviceSongProcessor
    {
        /// <summary>
        /// Shared between the background task and the coroutine. Progress and Message are volatile
        /// because the coroutine reads them every frame while the task writes them; Error and
        /// Result are read only after the task reports completion.
        /// </summary>
        private sealed class WorkerState
        {
            public volatile float Progress;
            public volatile string Message = "Preparing on-device processing…";
            public string Error = string.Empty;
            public AndroidPreprocessedSongInfo Result;
            /// <summary>
            /// Writes the two fields separately, so a poll between them can pair a new progress
            /// value with the previous message for one frame.
            /// </summary>
            public void Set(float progress, string message) { Progress = progress; Message = message; }
        }
        /// <summary>
        /// Boxes the mix so the coroutine can drop its own reference; the worker then clears
        /// Samples, leaving its local variable as the only holder of the large array.
        /// </summary>
        private sealed class WorkerInput { public float[] Samples; }

        private const int SourceCount = 4;
        private const int ChannelCount = 2;
        /// <summary>
        /// Frames between the starts of consecutive segments; since each segment is SegmentSamples
        /// long, neighbours overlap by SegmentSamples minus Stride frames.
        /// </summary>
        private const int Stride = 257985;
        /// <summary>
        /// Room for the overlap carried from one segment to the next; WriteWeightedChunk throws if
        /// SegmentSamples minus Stride ever exceeds it.
        /// </summary>
        private const int TailCapacity = 85995;
        /// <summary>
        /// Source frames fetched per GetData call; one extra frame past each chunk is also read for
        /// interpolation.
        /// </summary>
        private const int ClipReadFrames = 131072;
        private const int WaveBufferBytes = 262144;
        /// <summary>
        /// A model file smaller than this is treated as missing or truncated and is copied again.
        /// </summary>
        private const long MinimumModelBytes = 167772160L;
        /// <summary>
        /// Stem file names by source index; writer i takes buffers 2i and 2i+1 of each separated
        /// result.
        /// </summary>
        private static readonly string[] ModelSources = { "drums", "bass", "other", "vocals" };
        private static readonly float[] SegmentWeights = CreateSegmentWeights();
        /// <summary>
        /// Recreated per Process call and disposed by Finish, so Cancel between runs does nothing.
        /// </summary>
        private CancellationTokenSource cancellation;

        public bool IsRunning { get; private set; }
        public void Cancel() { cancellation?.Cancel(); }

        /// <summary>
        /// Coroutine entry point, meant for StartCoroutine. Every path ends by invoking exactly one
        /// of completed or failed; a call made while another run is active fails without touching
        /// that run's state.
        /// </summary>
        public IEnumerator Process(AndroidDeviceSongInfo song, Action<float, string> progress, Action<AndroidPreprocessedSongInfo> completed, Action<string> failed)
        {
            if (IsRunning) { failed?.Invoke("Another song is already being processed."); yield break; }
            IsRunning = true;
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // Falls back to the display name without its extension, then to "song"; the title
            // feeds both the song id and the manifest display name.
            string title = !string.IsNullOrWhiteSpace(song?.title) ? song.title : Path.GetFileNameWithoutExtension(song?.displayName ?? "song");
            var persistentPath = Application.persistentDataPath;
            // Checked before decoding so a song processed earlier skips the expensive load.
            if (TryGetCachedSong(persistentPath, title, song, out AndroidPreprocessedSongInfo cached))
            {
                progress?.Invoke(1f, "Using the processed copy already on this phone.");
                Finish(); completed?.Invoke(cached); yield break;
            }
            AudioClip clip = null;
            string loadError = string.Empty;
            progress?.Invoke(0.01f, "Decoding the selected song…");
            yield return AndroidDeviceSongLibrary.LoadAudioClip(song, value => clip = value, error => loadError = error);
            if (clip == null) { Finish(); failed?.Invoke(string.IsNullOrWhiteSpace(loadError) ? "The selected song could not be decoded." : loadError); yield break; }
            int sourceChannels = clip.channels;
            int sourceRate = clip.frequency;
            int sourceFrames = clip.samples;
            // Target length at the model rate, rounded. For example, three minutes at 48 kHz is
            // 8,640,000 source frames; with SampleRate 44100 that becomes 7,938,000 target frames
            // and a 15,876,000-float mix.
            long longTarget = (long)Math.Round(sourceFrames * (double)AndroidHtdemucsFft.SampleRate / Math.Max(1, sourceRate));
            long longMix = longTarget * 2L;
            // Computed as long so an oversized song is rejected instead of overflowing the int
            // array length; longMix counts both planes.
            if (sourceChannels <= 0 || sourceRate <= 0 || sourceFrames <= 0 || longTarget <= 0L || longTarget > int.MaxValue || longMix > int.MaxValue)
            { if (clip) UnityEngine.Object.Destroy(clip); Finish(); failed?.Invoke("The selected song is too large to process safely on this phone."); yield break; }
            int targetFrames = (int)longTarget;
            var preparedMix = new float[(int)longMix]; // One completed stereo mix, not four persistent stems.
            // Sized for a full chunk plus its look-ahead frame, or the whole clip when that is
            // shorter; only chunks of exactly that size reuse it.
            var fullReadBuffer = new float[Math.Min(ClipReadFrames + 1, sourceFrames) * sourceChannels];
            bool readFailed = false;
            int targetFrameOffset = 0;
            for (int frameOffset = 0; frameOffset < sourceFrames; frameOffset += ClipReadFrames)
            {
                int coreFrames = Math.Min(ClipReadFrames, sourceFrames - frameOffset);
                int extraFrame = frameOffset + coreFrames < sourceFrames ? 1 : 0; // Keep one following frame for interpolation across read boundaries.
                var rawChunk = (coreFrames + extraFrame) * sourceChannels == fullReadBuffer.Length
                    ? fullReadBuffer
                    : new float[(coreFrames + extraFrame) * sourceChannels];
                // A failed read or a cancel request abandons the song; here cancellation is
                // observed only between chunks.
                if (!clip.GetData(rawChunk, frameOffset)) { readFailed = true; break; }
                if (cancellation.IsCancellationRequested) { readFailed = true; loadError = "Song processing cancelled."; break; }
                // Returns the next unfilled target frame, which becomes the starting point for the
                // next chunk.
                targetFrameOffset = ResampleChunkToPlanarStereo(rawChunk, sourceChannels, sourceRate, sourceFrames, frameOffset, coreFrames, targetFrameOffset, preparedMix, targetFrames);
                progress?.Invoke(0.01f + 0.015f * (frameOffset + coreFrames) / Math.Max(1f, sourceFrames), "Preparing 44.1 kHz stereo audio…");
                // Yields per chunk so decoding a long song does not stall the frame.
                yield return null;
            }
            // A short fill means the resampler stopped early and the mix would hold unwritten
            // zeros, so it is handled like a read failure.
            if (readFailed || targetFrameOffset != targetFrames) { clip.UnloadAudioData(); UnityEngine.Object.Destroy(clip); Finish(); failed?.Invoke(string.IsNullOrWhiteSpace(loadError) ? "The selected song could not be read after decoding." : loadError); yield break; }
            // The decoded clip is released before inference starts, so the clip's samples are not
            // held alongside the model run.
            clip.UnloadAudioData();
            UnityEngine.Object.Destroy(clip);
            clip = null;
            yield return null;
            var state = new WorkerState();
            var input = new WorkerInput { Samples = preparedMix };
            // Dropping the local leaves WorkerInput as the only route to the mix.
            preparedMix = null;
            // The inference adapter is synchronous and must stay out of Unity's main thread.
            Task task = Task.Run(() => {
                // Exceptions are turned into a message instead of faulting the task, so the
                // polling loop needs only IsCompleted. If the token is cancelled before the task
                // starts, the delegate never runs, Result stays null and the generic not-finished
                // message is reported.
                try { state.Result = ProcessWorker(song, title, input, persistentPath, token, state); }
                catch (OperationCanceledException) { state.Error = "Song processing cancelled."; }
                catch (Exception exception) { state.Error = "On-device htdemucs processing failed: " + exception.Message; }
            }, token);
            // The worker updates two volatile fields; invoking the Unity callback on each frame would be wasted executor work.
            float lastReportedProgress = float.NaN;
            string lastReportedMessage = null;
            while (!task.IsCompleted)
            {
                if (state.Progress != lastReportedProgress || state.Message != lastReportedMessage)
                {
                    lastReportedProgress = state.Progress;
                    lastReportedMessage = state.Message;
                    progress?.Invoke(lastReportedProgress, lastReportedMessage);
                }
                yield return null;
            }
            // Reports the final values once more because the last update may have landed after the
            // previous poll.
            progress?.Invoke(state.Progress, state.Message);
            Finish();
            // A null Result covers worker exceptions, cancellation and a task cancelled before it
            // began.
            if (state.Result == null) { failed?.Invoke(string.IsNullOrWhiteSpace(state.Error) ? "On-device htdemucs processing did not finish." : state.Error); yield break; }
            completed?.Invoke(state.Result);
        }

        /// <summary>
        /// Resets the instance for the next Process; a later Cancel finds no source and is ignored.
        /// </summary>
        private void Finish() { cancellation?.Dispose(); cancellation = null; IsRunning = false; }

        /// <summary>
        /// Runs on a thread-pool thread. It writes into a uniquely named temporary folder and
        /// renames it to the song's id folder only after every file exists, so a cancelled or
        /// failed run leaves no partial song in the cache. Progress moves from 0.03 to 1, with 0.08
        /// to 0.88 spread evenly across segments.
        /// </summary>
        private static AndroidPreprocessedSongInfo ProcessWorker(AndroidDeviceSongInfo song, string title, WorkerInput input, string persistentPath, CancellationToken token, WorkerState state)
        {
            token.ThrowIfCancellationRequested();
            string songId = MakeSongId(title, song);
            string outputRoot = Path.Combine(persistentPath, "SpatialMusicProcessedSongs");
            Directory.CreateDirectory(outputRoot);
            string destination = Path.Combine(outputRoot, songId);
            // Checked again here because the folder may have been written after the coroutine's
            // check.
            if (AndroidPreprocessedSongLibrary.TryReadSongDirectory(destination, out AndroidPreprocessedSongInfo existing, out string _))
            { state.Set(1f, "Using the processed copy already on this phone."); return existing; }
            state.Set(0.03f, "Preparing 44.1 kHz stereo audio…");
            var mix = input.Samples; input.Samples = null;
            // Normalizes in place; mean and std are kept to undo the scaling on every output
            // sample.
            NormalizeMix(mix, out float mean, out float std);
            string temporary = Path.Combine(outputRoot, ".processing-" + Guid.NewGuid().ToString("N"));
            string modelPath = Path.Combine(persistentPath, "SpatialMusicModels", "htdemucs_core.pte");
            // Runs before the temporary folder exists, so a failed copy leaves nothing to clean
            // up.
            EnsureModel(modelPath);
            Directory.CreateDirectory(temporary);
            // mix is planar: the first frameCount values are the left channel and the next
            // frameCount the right.
            int frameCount = mix.Length / 2;
            var writers = new WaveWriter[SourceCount];
            bool committed = false;
            try
            {
                using (var nativeSession = new HtdemucsInferenceSession(modelPath))
                {
                    for (int sourceIndex = 0; sourceIndex < SourceCount; sourceIndex++)
                        writers[sourceIndex] = new WaveWriter(Path.Combine(temporary, ModelSources[sourceIndex] + ".wav"), AndroidHtdemucsFft.SampleRate, ChannelCount);
                    // Eight buffers, one per source channel in the separated layout, holding
                    // weighted sums for frames that the next segment also covers.
                    var tail = new float[8][];
                    for (int buffer = 0; buffer < tail.Length; buffer++)
                        tail[buffer] = new float[TailCapacity];
                    var tailWeight = new float[TailCapacity];
                    int tailCount = 0;
                    var segment = new float[ChannelCount * AndroidHtdemucsFft.SegmentSamples];
                    // Reused for every segment's magnitude input so each inference needs no new
                    // spectrum buffer.
                    var magnitude = new float[2752512];
                    // Ceiling division. For 400,000 frames, (400000 + 257984) / 257985 = 2
                    // segments, starting at 0 and 257985.
                    int expectedSegments = Math.Max(1, (frameCount + Stride - 1) / Stride);
                    int completedSegments = 0;
                    for (int offset = 0; offset < frameCount; offset += Stride)
                    {
                        // Cancellation is checked once per segment, so a cancel waits for the
                        // current inference to return.
                        token.ThrowIfCancellationRequested();
                        // Only the last segment can be shorter than SegmentSamples.
                        int chunkLength = Math.Min(AndroidHtdemucsFft.SegmentSamples, frameCount - offset);
                        // Centers a short chunk inside the fixed-size segment. The chunk sits at
                        // trimStart, audio before offset fills the front, and zeros fill anything
                        // past the song's end.
                        int trimStart = (AndroidHtdemucsFft.SegmentSamples - chunkLength) / 2;
                        ExtractPaddedSegment(mix, frameCount, offset, chunkLength, trimStart, segment);
                        state.Set(0.08f + 0.8f * completedSegments / expectedSegments,
                            "Separating vocals, drums, bass, and instruments " + (completedSegments + 1) + " / " + expectedSegments + "…");
                        AndroidHtdemucsFft.ForwardMagnitude(segment, magnitude);
                        float[] frequency, time;
                        // Blocking call into the native model with the time-domain segment and its
                        // magnitude spectrum.
                        nativeSession.Run(segment, magnitude, out frequency, out time);
                        float[] separated = AndroidHtdemucsFft.InverseAndCombineInPlace(frequency, time);
                        // Frames no later segment overlaps can be written now. The last segment
                        // flushes its whole chunk, while earlier ones write Stride frames and keep
                        // the rest as tail.
                        int finalCount = (offset + Stride >= frameCount) ? chunkLength : Math.Min(Stride, chunkLength);
                        WriteWeightedChunk(writers, separated, trimStart, chunkLength, finalCount,
                            tail, tailWeight, ref tailCount, mean, std);
                        completedSegments++;
                    }
                }
                // Released so the mix can be collected while the stems are analyzed.
                mix = null;
                // Closing the writers patches the WAV headers, which must be complete before the
                // analyzer reads the files.
                for (int sourceIndex = 0; sourceIndex < SourceCount; sourceIndex++) { writers[sourceIndex].Dispose(); writers[sourceIndex] = null; }
                state.Set(0.91f, "Analyzing separated stems…");
                MusicArrangementAnalysis analysis = AndroidOnDeviceMusicAnalyzer.Analyze(temporary, songId);
                File.WriteAllText(Path.Combine(temporary, "analysis.json"), JsonUtility.ToJson(analysis, true));
                WriteManifest(temporary, songId, title, song);
                // Any existing folder for this id is replaced, and the rename happens only after
                // analysis.json and manifest.json are written.
                if (Directory.Exists(destination)) Directory.Delete(destination, true);
                Directory.Move(temporary, destination); committed = true;
            }
            finally
            {
                // Disposes writers still open when an exception left the loop; WaveWriter ignores
                // a second Dispose.
                for (int sourceIndex = 0; sourceIndex < writers.Length; sourceIndex++) writers[sourceIndex]?.Dispose();
                if (!committed) TryDeleteDirectory(temporary);
            }
            // Re-reads the committed folder so the caller receives the same info a later cache hit
            // would.
            if (!AndroidPreprocessedSongLibrary.TryReadSongDirectory(destination, out AndroidPreprocessedSongInfo result, out string readError)) throw new InvalidDataException(readError);
            state.Set(1f, "Song processed on this phone.");
            return result;
        }

        // Keep only one reusable raw-read chunk and one reusable 44.1 kHz planar output resident.
        private static int ResampleChunkToPlanarStereo(float[] input, int channels, int sourceRate, int sourceFrames,
            int sourceFrameOffset, int coreFrames, int targetFrameOffset, float[] output, int targetFrames)
        {
            // First source frame of the next chunk; resampling stops before needing it as a
            // current frame because here it is only the look-ahead sample.
            int boundaryStart = sourceFrameOffset + coreFrames;
            // Mono feeds the same channel to both sides; beyond two channels, only the first two
            // are kept.
            int leftChannel = 0, rightChannel = channels == 1 ? 0 : 1;
            // Equal rates copy frames directly and advance by coreFrames, ignoring the look-ahead
            // frame.
            if (sourceRate == AndroidHtdemucsFft.SampleRate)
            {
                int directFrames = Math.Min(coreFrames, targetFrames - targetFrameOffset);
                for (int frame = 0; frame < directFrames; frame++)
                {
                    int sourceBase = frame * channels;
                    int destination = targetFrameOffset + frame;
                    output[destination] = input[sourceBase + leftChannel];
                    // The right plane begins at targetFrames.
                    output[targetFrames + destination] = input[sourceBase + rightChannel];
                }
                return targetFrameOffset + directFrames;
            }
            double ratio = sourceRate / (double)AndroidHtdemucsFft.SampleRate;
            for (; targetFrameOffset < targetFrames; targetFrameOffset++)
            {
                // Linear interpolation. With a 48 kHz source and SampleRate 44100, ratio is about
                // 1.0884, so target frame 100 maps to source position 108.84 and blends frames 108
                // and 109 with weight 0.84.
                double sourcePosition = targetFrameOffset * ratio;
                int sourceFrame = Math.Min(sourceFrames - 1, (int)sourcePosition);
                // Stops once the needed frame belongs to the next chunk. In the last chunk
                // boundaryStart equals sourceFrames, so the loop fills every remaining target
                // frame, clamped to the final source frame.
                if (sourceFrame >= boundaryStart && boundaryStart < sourceFrames) break;
                // nextFrame is at most boundaryStart, the extra frame read with this chunk, so
                // localNext stays inside input.
                int nextFrame = Math.Min(sourceFrames - 1, sourceFrame + 1);
                int localCurrent = sourceFrame - sourceFrameOffset;
                int localNext = nextFrame - sourceFrameOffset;
                float blend = (float)(sourcePosition - sourceFrame);
                int currentBase = localCurrent * channels;
                int nextBase = localNext * channels;
                float currentLeft = input[currentBase + leftChannel];
                float nextLeft = input[nextBase + leftChannel];
                float currentRight = input[currentBase + rightChannel];
                float nextRight = input[nextBase + rightChannel];
                output[targetFrameOffset] = currentLeft + (nextLeft - currentLeft) * blend;
                output[targetFrames + targetFrameOffset] = currentRight + (nextRight - currentRight) * blend;
            }
            return targetFrameOffset;
        }

        /// <summary>
        /// Standardizes the mix using the mean and sample standard deviation (divided by n minus 1)
        /// of the mono average of both channels. The 1e-8 term keeps std nonzero for silent input,
        /// so the division and the later rescale stay finite; a one-frame song divides by 1 instead
        /// of 0.
        /// </summary>
        private static void NormalizeMix(float[] mix, out float mean, out float std)
        {
            int frames = mix.Length / ChannelCount;
            double sum = 0;
            for (int frame = 0; frame < frames; frame++) sum += 0.5 * (mix[frame] + mix[frames + frame]);
            mean = (float)(sum / Math.Max(1, frames));
            double varianceSum = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                double d = 0.5 * (mix[frame] + mix[frames + frame]) - mean;
                varianceSum += d * d;
            }
            std = (float)Math.Sqrt(varianceSum / Math.Max(1, frames - 1)) + 1e-8f;
            for (int i = 0; i < mix.Length; i++) mix[i] = (mix[i] - mean) / std;
        }

        /// <summary>
        /// Fills segment with SegmentSamples frames per channel, starting trim frames before offset
        /// so the chunk lands at index trim. Anything before frame 0 or past songLength becomes
        /// zero, and the buffer is cleared only when such padding exists, since a full read
        /// overwrites every element.
        /// </summary>
        private static void ExtractPaddedSegment(float[] mix, int songLength, int offset, int chunkLength, int trim, float[] segment)
        {
            if (segment == null || segment.Length != ChannelCount * AndroidHtdemucsFft.SegmentSamples) throw new ArgumentException("Invalid reusable htdemucs segment buffer.");
            int desiredFirst = offset - trim;
            int firstReadFrame = Math.Max(0, desiredFirst);
            int lastReadFrame = Math.Min(songLength, desiredFirst + AndroidHtdemucsFft.SegmentSamples);
            int readLength = Math.Max(0, lastReadFrame - firstReadFrame);
            int destinationOffset = firstReadFrame - desiredFirst;
            if (readLength != AndroidHtdemucsFft.SegmentSamples) Array.Clear(segment, 0, segment.Length);
            for (int channel = 0; channel < ChannelCount; channel++)
                Array.Copy(mix, channel * songLength + firstReadFrame, segment, channel * AndroidHtdemucsFft.SegmentSamples + destinationOffset, readLength);
        }

        /// <summary>
        /// Overlap-add with triangular weights. Each output frame is the weighted sum from every
        /// segment covering it, divided by the sum of their weights and scaled back by std and
        /// mean. tail and tailWeight carry the unfinished sums for the frames the next segment's
        /// first tailCount frames will add to.
        /// </summary>
        private static void WriteWeightedChunk(WaveWriter[] writers, float[] separated, int trimStart, int chunkLength, int finalCount,
            float[][] tail, float[] tailWeight, ref int tailCount, float mean, float std)
        {
            int priorTailCount = tailCount;
            for (int frame = 0; frame < finalCount; frame++)
            {
                float weight = SegmentWeights[trimStart + frame];
                // Adds the weight already accumulated in tail for frames the previous segment also
                // covered.
                float denominator = weight + (frame < priorTailCount ? tailWeight[frame] : 0f);
                for (int sourceIndex = 0; sourceIndex < SourceCount; sourceIndex++)
                {
                    // separated holds eight planes of SegmentSamples frames, ordered by source
                    // then channel, matching the tail buffers.
                    int leftBuffer = sourceIndex * 2, rightBuffer = leftBuffer + 1;
                    float leftValue = separated[leftBuffer * AndroidHtdemucsFft.SegmentSamples + trimStart + frame] * weight;
                    float rightValue = separated[rightBuffer * AndroidHtdemucsFft.SegmentSamples + trimStart + frame] * weight;
                    if (frame < priorTailCount)
                    {
                        leftValue += tail[leftBuffer][frame];
                        rightValue += tail[rightBuffer][frame];
                    }
                    // Undoes NormalizeMix; WaveWriter clamps the result to the 16-bit range.
                    writers[sourceIndex].Write(leftValue / denominator * std + mean, rightValue / denominator * std + mean);
                }
            }
            // Frames of this chunk not yet final; because the next segment starts Stride frames
            // later, they become its first frames.
            int nextTailCount = chunkLength - finalCount;
            if (nextTailCount > tailWeight.Length) throw new InvalidDataException("The htdemucs overlap exceeds its reusable tail buffer.");
            for (int frame = 0; frame < nextTailCount; frame++)
            {
                int sourceIndex = finalCount + frame;
                float weight = SegmentWeights[trimStart + sourceIndex];
                // Shifts the sums down by finalCount, folding in older tail entries where more
                // than two segments overlap.
                tailWeight[frame] = weight + (sourceIndex < priorTailCount ? tailWeight[sourceIndex] : 0f);
            }
            for (int bufferIndex = 0; bufferIndex < tail.Length; bufferIndex++)
            {
                int sourceBase = bufferIndex * AndroidHtdemucsFft.SegmentSamples + trimStart;
                for (int frame = 0; frame < nextTailCount; frame++)
                {
                    int sourceIndex = finalCount + frame;
                    float weight = SegmentWeights[trimStart + sourceIndex];
                    float value = separated[sourceBase + sourceIndex] * weight;
                    if (sourceIndex < priorTailCount) value += tail[bufferIndex][sourceIndex];
                    tail[bufferIndex][frame] = value;
                }
            }
            tailCount = nextTailCount;
        }

        /// <summary>
        /// Triangular window that reaches 1 at the middle. For a length of 8, half is 4 and the
        /// weights are 0.25, 0.5, 0.75, 1, 1, 0.75, 0.5, 0.25; no weight is zero, so the
        /// denominators in WriteWeightedChunk stay positive.
        /// </summary>
        private static float[] CreateSegmentWeights()
        {
            var weights = new float[AndroidHtdemucsFft.SegmentSamples];
            int half = weights.Length / 2;
            for (int i = 0; i < weights.Length; i++) weights[i] = i < half ? (i + 1f) / half : (float)(weights.Length - i) / (weights.Length - half);
            return weights;
        }

        // Streaming assets sit in the APK, so the bundled model is copied out through Android's AssetManager.
        private static void EnsureModel(string modelPath)
        {
            // A file at or above the size threshold is reused as is.
            if (File.Exists(modelPath) && new FileInfo(modelPath).Length >= MinimumModelBytes) return;
            Directory.CreateDirectory(Path.GetDirectoryName(modelPath));
            // Copies into a separate file and renames it afterwards, so an interrupted copy never
            // leaves a short file at modelPath.
            string partial = modelPath + ".partial";
            // This runs on a worker thread, which must be attached to the JVM before any call into
            // Java.
            AndroidJNI.AttachCurrentThread();
            try
            {
                // The asset is opened under the model file's own name, so the APK must ship it
                // under that name.
                using (var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var activity = player.GetStatic<AndroidJavaObject>("currentActivity"))
                using (var assets = activity.Call<AndroidJavaObject>("getAssets"))
                using (var input = assets.Call<AndroidJavaObject>("open", Path.GetFileName(modelPath)))
                using (var output = new AndroidJavaObject("java.io.FileOutputStream", partial))
                {
                    // Java's InputStream.transferTo streams the asset straight into the output
                    // file.
                    input.Call<long>("transferTo", output);
                    output.Call("close");
                    input.Call("close");
                }
            }
            finally { AndroidJNI.DetachCurrentThread(); }
            // Checks the size again after the copy; a short file is deleted before throwing.
            if (new FileInfo(partial).Length < MinimumModelBytes) { File.Delete(partial); throw new InvalidDataException("The bundled htdemucs model is incomplete."); }
            if (File.Exists(modelPath)) File.Delete(modelPath);
            File.Move(partial, modelPath);
        }

        /// <summary>
        /// Uses the same folder and id rule as ProcessWorker, so a hit here matches what the worker
        /// would write.
        /// </summary>
        private static bool TryGetCachedSong(string persistentPath, string title, AndroidDeviceSongInfo song, out AndroidPreprocessedSongInfo cached)
        {
            string directory = Path.Combine(persistentPath, "SpatialMusicProcessedSongs", MakeSongId(title, song));
            return AndroidPreprocessedSongLibrary.TryReadSongDirectory(directory, out cached, out string _);
        }

        /// <summary>
        /// Serialized with JsonUtility, so the manifest classes must stay [Serializable] with
        /// public fields. stems maps the four files to element ids, and sourceFingerprint joins
        /// mediaId and size with a dash.
        /// </summary>
        private static void WriteManifest(string directory, string songId, string title, AndroidDeviceSongInfo song)
        {
            var manifest = new AndroidProcessedSongManifest {
                schemaVersion = 1, processorVersion = AndroidPreprocessedSongLibrary.ProcessorVersion, separationModel = AndroidPreprocessedSongLibrary.SeparationModel,
                songId = songId, displayName = title,
                sourceFingerprint = song.mediaId + "-" + song.sizeBytes,
                analysisFile = "analysis.json",
                stems = new[] { new AndroidProcessedStemManifest { elementId = "lead-vocal", file = "vocals.wav" }, new AndroidProcessedStemManifest { elementId = "drums", file = "drums.wav" }, new AndroidProcessedStemManifest { elementId = "bass", file = "bass.wav" }, new AndroidProcessedStemManifest { elementId = "other-instruments", file = "other.wav" } }
            };
            File.WriteAllText(Path.Combine(directory, "manifest.json"), JsonUtility.ToJson(manifest, true));
        }

        /// <summary>
        /// Builds a folder name from a slug of the title plus a short hash of the song's identity.
        /// Letters and digits are kept lowercased, each run of other characters becomes one dash,
        /// and the slug stops at 48 characters; for "Hello, World!" the slug is hello-world.
        /// </summary>
        private static string MakeSongId(string title, AndroidDeviceSongInfo song)
        {
            var safe = new StringBuilder();
            string lowered = title.ToLowerInvariant();
            for (int i = 0; i < lowered.Length; i++) { char c = lowered[i]; if (char.IsLetterOrDigit(c)) safe.Append(c); else if (safe.Length > 0 && safe[safe.Length - 1] != '-') safe.Append('-'); if (safe.Length >= 48) break; }
            string stem = safe.ToString().Trim('-'); if (stem.Length == 0) stem = "song";
            using (var hash = SHA256.Create()) {
                byte[] value = hash.ComputeHash(Encoding.UTF8.GetBytes(song.mediaId + ":" + song.sizeBytes + ":" + song.durationMilliseconds));
                // The first 5 hash bytes become 10 lowercase hex digits, so songs with the same
                // title but a different media id, size or duration get different folders.
                return stem + "-" + BitConverter.ToString(value, 0, 5).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Best-effort cleanup; failures are swallowed so they cannot replace the exception already
        /// leaving ProcessWorker.
        /// </summary>
        private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception) { } }

        // Runs htdemucs_core through ExecuTorch's Java API (org.pytorch.executorch) on the worker thread.
        private sealed class HtdemucsInferenceSession : IDisposable
        {
            /// <summary>
            /// Java module handle. The constructor attaches the current thread and Dispose detaches
            /// it, so the session must be created and disposed on the same thread.
            /// </summary>
            private readonly AndroidJavaObject module;
            public HtdemucsInferenceSession(string modelPath)
            {
                AndroidJNI.AttachCurrentThread();
                // If loading fails the thread is detached again before rethrowing, because Dispose
                // will never run.
                try
                {
                    using (var moduleClass = new AndroidJavaClass("org.pytorch.executorch.Module"))
                        module = moduleClass.CallStatic<AndroidJavaObject>("load", modelPath);
                }
                catch { AndroidJNI.DetachCurrentThread(); throw; }
            }
            /// <summary>
            /// Wraps the mix as a 1×2×SegmentSamples tensor and the magnitude as
            /// 1×4×FrequencyBins×FrameCount, runs forward, and returns the first output as the
            /// frequency branch and the second as the time branch.
            /// </summary>
            public void Run(float[] mix, float[] magnitude, out float[] frequencyOutput, out float[] timeOutput)
            {
                using (var tensorClass = new AndroidJavaClass("org.pytorch.executorch.Tensor"))
                using (var valueClass = new AndroidJavaClass("org.pytorch.executorch.EValue"))
                using (var mixTensor = tensorClass.CallStatic<AndroidJavaObject>("fromBlob", mix, new long[] { 1, ChannelCount, AndroidHtdemucsFft.SegmentSamples }))
                using (var magnitudeTensor = tensorClass.CallStatic<AndroidJavaObject>("fromBlob", magnitude, new long[] { 1, 4, AndroidHtdemucsFft.FrequencyBins, AndroidHtdemucsFft.FrameCount }))
                using (var mixValue = valueClass.CallStatic<AndroidJavaObject>("from", mixTensor))
                using (var magnitudeValue = valueClass.CallStatic<AndroidJavaObject>("from", magnitudeTensor))
                {
                    // The EValue array is wrapped in an outer object array so it reaches Java as
                    // the single varargs parameter of forward.
                    AndroidJavaObject[] outputs = module.Call<AndroidJavaObject[]>("forward", new object[] { new[] { mixValue, magnitudeValue } });
                    // Output handles are released even if reading a tensor throws.
                    try
                    {
                        frequencyOutput = ReadTensor(outputs[0]);
                        timeOutput = ReadTensor(outputs[1]);
                    }
                    finally { foreach (var output in outputs) output?.Dispose(); }
                }
            }
            private static float[] ReadTensor(AndroidJavaObject value)
            {
                using (var tensor = value.Call<AndroidJavaObject>("toTensor"))
                    return tensor.Call<float[]>("getDataAsFloatArray");
            }
            /// <summary>
            /// Frees the native module with destroy before dropping the Java reference, then
            /// detaches the thread attached in the constructor.
            /// </summary>
            public void Dispose() { module?.Call("destroy"); module?.Dispose(); AndroidJNI.DetachCurrentThread(); }
        }

        /// <summary>
        /// Streams 16-bit PCM WAV. The constructor writes a 44-byte header with zero sizes, and
        /// Dispose flushes and patches the RIFF size at byte 4 and the data size at byte 40; for
        /// 1,000 stereo frames the data is 4,000 bytes and the RIFF size 4,036.
        /// </summary>
        private sealed class WaveWriter : IDisposable
        {
            private readonly BinaryWriter writer;
            private readonly byte[] buffer = new byte[WaveBufferBytes];
            private int bufferCount;
            private int frames;
            private bool disposed;
            public WaveWriter(string path, int sampleRate, int channels)
            {
                writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, WaveBufferBytes, FileOptions.SequentialScan));
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(0);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
                writer.Write((short)1); writer.Write((short)channels); writer.Write(sampleRate);
                // Byte rate and block align for 16-bit samples.
                writer.Write(sampleRate * channels * 2); writer.Write((short)(channels * 2)); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(0);
            }
            public void Write(float left, float right)
            {
                // Flushes when one more stereo frame (4 bytes) would not fit.
                if (bufferCount + 4 > buffer.Length) Flush();
                WritePcm(ToPcm(left));
                WritePcm(ToPcm(right));
                frames++;
            }
            public void Dispose()
            {
                // A second call returns at once, so the header is never patched twice and the
                // writer is not reused after disposal.
                if (disposed) return;
                disposed = true;
                Flush();
                int dataBytes = frames * ChannelCount * sizeof(short);
                writer.Seek(4, SeekOrigin.Begin); writer.Write(36 + dataBytes);
                writer.Seek(40, SeekOrigin.Begin); writer.Write(dataBytes); writer.Dispose();
            }
            private void WritePcm(short value)
            {
                // Little-endian byte order, as WAV requires.
                buffer[bufferCount++] = unchecked((byte)(value & 0xff));
                buffer[bufferCount++] = unchecked((byte)((value >> 8) & 0xff));
            }
            private void Flush()
            {
                if (bufferCount <= 0) return;
                writer.Write(buffer, 0, bufferCount);
                bufferCount = 0;
            }
            /// <summary>
            /// Clamps to [-1, 1] and scales by 32767 using Math.Round's round-half-to-even; 0.5
            /// gives 16383.5, stored as 16384, and -1 gives -32767.
            /// </summary>
            private static short ToPcm(float value) { float clipped = Math.Max(-1f, Math.Min(1f, value)); return (short)Math.Round(clipped * short.MaxValue); }
        }
    }

    [Serializable] public sealed class AndroidProcessedStemManifest { public string elementId = string.Empty; public string file = string.Empty; }
    [Serializable] public sealed class AndroidProcessedSongManifest { public int schemaVersion; public string processorVersion = string.Empty; public string separationModel = string.Empty; public string songId = string.Empty; public string displayName = string.Empty; public string sourceFingerprint = string.Empty; public string analysisFile = "analysis.json"; public AndroidProcessedStemManifest[] stems = Array.Empty<AndroidProcessedStemManifest>(); }
    /// <summary>
    /// DisplayName prefers the manifest display name, then the song id, then a fixed label when the
    /// manifest is missing.
    /// </summary>
    public sealed class AndroidPreprocessedSongInfo { public AndroidProcessedSongManifest manifest; public string DisplayName => string.IsNullOrWhiteSpace(manifest?.displayName) ? manifest?.songId ?? "Processed song" : manifest.displayName; public string directoryPath = string.Empty; }
}
