/*
 * Converts fixed-length stereo segments of 343980 samples to and from a short-time Fourier
 * representation, and estimates pitch by autocorrelation, all on one in-place radix-2 FFT.
 * ForwardMagnitude windows reflect-padded frames and writes real and imaginary bin planes.
 * InverseAndCombineCore rebuilds conjugate-symmetric spectra from those planes, inverse-transforms
 * them, overlap-adds with the squared-window envelope and adds the result per source and channel
 * into a time-domain buffer. Each thread lazily gets its own FftWorkspace through a ThreadStatic
 * field, so the Parallel.For bodies never share scratch arrays. Plans, windows and the envelope
 * are built once in static initializers.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace SpatialBehaviorEngine.Apps.SpatialMusicAndroid
{
    public static class AndroidHtdemucsFft
    {
        public const int SampleRate = 44100;
        public const int SegmentSamples = 343980;
        public const int FftSize = 4096;
        public const int HopLength = 1024;
        /// <summary>
        /// Only bins 0..2047 are kept; the Nyquist bin 2048 of a 4096-point transform is dropped on
        /// the way out and restored as zero on the way back.
        /// </summary>
        public const int FrequencyBins = 2048;
        /// <summary>
        /// 336 is 343980 / 1024 rounded up.
        /// </summary>
        public const int FrameCount = 336;
        public const int SourceCount = 4;
        public const int ChannelCount = 2;
        /// <summary>
        /// Offset between frame origin and segment start: frame f reads samples from f * 1024 -
        /// 1536 onward.
        /// </summary>
        private const int ManualPad = 1536;
        /// <summary>
        /// The inverse pass runs two empty frames on each side of the 336 stored ones, 340 in
        /// total.
        /// </summary>
        private const int FullFrameCount = 340;
        /// <summary>
        /// 64 is the square root of 4096. Dividing by it on the forward pass, and multiplying by it
        /// after the inverse's own 1/4096, gives both directions a 1/64 factor.
        /// </summary>
        private const float OrthoScale = 64f;
        /// <summary>
        /// Span covered by 340 frames: 339 * 1024 + 4096 = 351232.
        /// </summary>
        private const int OverlapLength = 351232;
        /// <summary>
        /// Static field initializers run in textual order, so HannWindow must stay above
        /// HannEnvelope, whose builder reads it.
        /// </summary>
        private static readonly float[] HannWindow = CreateHannWindow();
        private static readonly float[] HannEnvelope = CreateHannEnvelope();
        private static readonly FftPlan SegmentFftPlan = new FftPlan(FftSize);
        /// <summary>
        /// Uses between 1 and 4 workers, based on ProcessorCount - 1.
        /// </summary>
        private static readonly ParallelOptions FftParallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Min(4, Math.Max(1, Environment.ProcessorCount - 1))
        };
        /// <summary>
        /// One workspace per thread. Each iteration fully overwrites or clears the arrays it reads,
        /// so reusing a workspace across iterations on one thread carries no data between them.
        /// </summary>
        [ThreadStatic]
        private static FftWorkspace threadWorkspace;

        /// <summary>
        /// Allocating overload. Despite the name, the output holds real and imaginary parts rather
        /// than magnitudes, laid out as [channel * 2 + part][bin][frame].
        /// </summary>
        public static float[] ForwardMagnitude(float[] planarMix)
        {
            var result = new float[ChannelCount * 2 * FrequencyBins * FrameCount];
            ForwardMagnitude(planarMix, result);
            return result;
        }

        /// <summary>
        /// Input is planar: all 343980 samples of channel 0, then all of channel 1. Each channel is
        /// processed in its own parallel iteration.
        /// </summary>
        public static void ForwardMagnitude(float[] planarMix, float[] result)
        {
            if (planarMix == null || planarMix.Length != ChannelCount * SegmentSamples) throw new ArgumentException("Invalid htdemucs segment.");
            if (result == null || result.Length != ChannelCount * 2 * FrequencyBins * FrameCount)
                throw new ArgumentException("Invalid htdemucs magnitude output.");
            Parallel.For(0, ChannelCount, FftParallelOptions, channel =>
            {
                var workspace = GetWorkspace();
                float[] real = workspace.Real, imaginary = workspace.Imaginary;
                for (var frame = 0; frame < FrameCount; frame++)
                {
                    var start = frame * HopLength;
                    for (var point = 0; point < FftSize; point++)
                    {
                        var index = start + point - ManualPad;
                        // Reflects without repeating the edge sample: index -3 reads sample 3, and
                        // index 343980 reads 343978 (2N - index - 2).
                        if (index < 0) index = -index;
                        else if (index >= SegmentSamples) index = 2 * SegmentSamples - index - 2;
                        // Applies the periodic Hann window, with the 1/64 orthonormal scale.
                        real[point] = planarMix[channel * SegmentSamples + index] * Hann(point) / OrthoScale;
                        imaginary[point] = 0f;
                    }
                    Transform(real, imaginary, false, SegmentFftPlan);
                    // Each bin row is FrameCount long, so consecutive frames of one bin sit next
                    // to each other.
                    var realBase = (channel * 2) * FrequencyBins * FrameCount + frame;
                    var imaginaryBase = (channel * 2 + 1) * FrequencyBins * FrameCount + frame;
                    for (var bin = 0; bin < FrequencyBins; bin++)
                    {
                        result[realBase + bin * FrameCount] = real[bin];
                        result[imaginaryBase + bin * FrameCount] = imaginary[bin];
                    }
                }
            });
        }

        /// <summary>
        /// Leaves timeOutput untouched and returns a new buffer holding timeOutput plus the signal
        /// reconstructed from frequencyOutput.
        /// </summary>
        public static float[] InverseAndCombine(float[] frequencyOutput, float[] timeOutput)
        {
            ValidateOutputs(frequencyOutput, timeOutput);
            var combined = new float[timeOutput.Length];
            Array.Copy(timeOutput, combined, timeOutput.Length);
            return InverseAndCombineCore(frequencyOutput, combined);
        }

        /// <summary>
        /// Adds the reconstruction into timeOutput itself and returns that same array.
        /// </summary>
        public static float[] InverseAndCombineInPlace(float[] frequencyOutput, float[] timeOutput)
        {
            ValidateOutputs(frequencyOutput, timeOutput);
            return InverseAndCombineCore(frequencyOutput, timeOutput);
        }

        /// <summary>
        /// Runs one parallel task per source/channel track, 8 in all. track = source * 2 + channel,
        /// which matches the [source][channel][sample] layout of result.
        /// </summary>
        private static float[] InverseAndCombineCore(float[] frequencyOutput, float[] result)
        {
            Parallel.For(0, SourceCount * ChannelCount, FftParallelOptions, track =>
            {
                var source = track / ChannelCount;
                var channel = track % ChannelCount;
                var workspace = GetWorkspace();
                float[] real = workspace.Real, imaginary = workspace.Imaginary;
                float[] overlap = workspace.Overlap;
                // The overlap buffer lives on in the thread's workspace, so it must be zeroed for
                // each track.
                Array.Clear(overlap, 0, overlap.Length);
                for (var frame = 0; frame < FullFrameCount; frame++)
                {
                    // Frames 0, 1, 338 and 339 fall outside the 336 stored frames and transform an
                    // all-zero spectrum.
                    var sourceFrame = frame - 2;
                    if (sourceFrame >= 0 && sourceFrame < FrameCount)
                    {
                        var spectrum = channel * 2;
                        // frequencyOutput is [source][channel * 2 + part][bin][frame], the same
                        // per-channel plane order that ForwardMagnitude writes.
                        var realBase = ((source * 4 + spectrum) * FrequencyBins) * FrameCount + sourceFrame;
                        var imaginaryBase = ((source * 4 + spectrum + 1) * FrequencyBins) * FrameCount + sourceFrame;
                        for (var bin = 0; bin < FrequencyBins; bin++)
                        {
                            real[bin] = frequencyOutput[realBase + bin * FrameCount];
                            imaginary[bin] = frequencyOutput[imaginaryBase + bin * FrameCount];
                        }
                        // Restores the dropped Nyquist bin as zero.
                        real[FrequencyBins] = 0f;
                        imaginary[FrequencyBins] = 0f;
                        // Fills bins 4095..2049 as complex conjugates of bins 1..2047, so the
                        // inverse is real up to rounding; only its real part is used below.
                        for (var bin = 1; bin < FrequencyBins; bin++)
                        {
                            var mirror = FftSize - bin;
                            real[mirror] = real[bin];
                            imaginary[mirror] = -imaginary[bin];
                        }
                    }
                    else
                    {
                        Array.Clear(real, 0, real.Length);
                        Array.Clear(imaginary, 0, imaginary.Length);
                    }
                    Transform(real, imaginary, true, SegmentFftPlan);
                    var start = frame * HopLength;
                    // Transform's 1/4096 times 64 gives the 1/64 orthonormal inverse. The
                    // synthesis window is then applied again for weighted overlap-add at the
                    // frame's hop position.
                    for (var point = 0; point < FftSize; point++) overlap[start + point] += real[point] * OrthoScale * Hann(point);
                }
                var output = track * SegmentSamples;
                for (var point = 0; point < SegmentSamples; point++)
                {
                    // Output sample 0 sits at padded position 1536 + 2048 = 3584: the forward
                    // offset plus the two leading empty frames.
                    var padded = point + ManualPad + 2 * HopLength;
                    var envelope = HannEnvelope[padded];
                    // Dividing by the summed squared windows normalizes the overlap-add. The
                    // threshold only guards positions where the envelope is effectively zero.
                    var value = envelope > 0.0000000001f ? overlap[padded] / envelope : 0f;
                    // Accumulates into result, so its existing contents are kept and the
                    // reconstruction is added on top.
                    result[output + point] += value;
                }
            });
            return result;
        }

        private static void ValidateOutputs(float[] frequencyOutput, float[] timeOutput)
        {
            // Four planes per source: real and imaginary for each of the two channels.
            var expected = SourceCount * 4 * FrequencyBins * FrameCount;
            if (frequencyOutput == null || frequencyOutput.Length != expected ||
                timeOutput == null || timeOutput.Length != SourceCount * ChannelCount * SegmentSamples)
                throw new ArgumentException("Invalid htdemucs output.");
        }

        /// <summary>
        /// Per-thread scratch space: fixed-size STFT arrays plus pitch buffers resized on demand.
        /// Overlap alone is 351232 floats.
        /// </summary>
        private sealed class FftWorkspace
        {
            public readonly float[] Real = new float[FftSize];
            public readonly float[] Imaginary = new float[FftSize];
            public readonly float[] Overlap = new float[OverlapLength];
            public float[] PitchReal = Array.Empty<float>(), PitchImaginary = Array.Empty<float>(), PitchWindow = Array.Empty<float>();
            public FftPlan PitchPlan;

            /// <summary>
            /// Reuses the pitch buffers when the FFT size is unchanged, zeroing them so the padding
            /// past frameLength stays zero. A new size also gets a new plan.
            /// </summary>
            public void PreparePitch(int frameLength, int fftSize)
            {
                if (PitchReal.Length != fftSize)
                {
                    PitchReal = new float[fftSize];
                    PitchImaginary = new float[fftSize];
                    PitchPlan = new FftPlan(fftSize);
                }
                else
                {
                    Array.Clear(PitchReal, 0, PitchReal.Length);
                    Array.Clear(PitchImaginary, 0, PitchImaginary.Length);
                }
                if (PitchWindow.Length != frameLength)
                {
                    PitchWindow = new float[frameLength];
                    // Builds a symmetric Hann window (dividing by frameLength - 1), unlike the
                    // periodic STFT window. TryEstimatePitch rejects frameLength <= 1 before
                    // calling, which avoids dividing by zero.
                    for (var i = 0; i < frameLength; i++) PitchWindow[i] = 0.5f - 0.5f * (float)Math.Cos(2.0 * Math.PI * i / (frameLength - 1));
                }
            }
        }

        /// <summary>
        /// Finds the lag with the highest autocorrelation in [minimumLag, min(maximumLag,
        /// frameLength)) for one Hann-windowed frame. The autocorrelation comes from the inverse
        /// FFT of the power spectrum. Confidence is that peak divided by the zero-lag value, and
        /// rms is measured on the windowed samples.
        /// </summary>
        public static bool TryEstimatePitch(float[] signal, int offset, int frameLength,
            int minimumLag, int maximumLag, out int lag, out float confidence, out float rms)
        {
            lag = 0; confidence = 0f; rms = 0f;
            if (signal == null || offset < 0 || frameLength <= 1 || offset + frameLength > signal.Length) return false;
            var fftSize = 1;
            while (fftSize < frameLength * 2 - 1) fftSize <<= 1;
            var workspace = GetWorkspace();
            workspace.PreparePitch(frameLength, fftSize);
            var real = workspace.PitchReal;
            var imaginary = workspace.PitchImaginary;
            double energy = 0;
            for (var i = 0; i < frameLength; i++)
            {
                var sample = signal[offset + i] * workspace.PitchWindow[i];
                real[i] = sample;
                energy += sample * sample;
            }
            rms = (float)Math.Sqrt(energy / frameLength + 1e-10);
            Transform(real, imaginary, false, workspace.PitchPlan);
            for (var i = 0; i < fftSize; i++)
            {
                real[i] = real[i] * real[i] + imaginary[i] * imaginary[i];
                imaginary[i] = 0f;
            }
            Transform(real, imaginary, true, workspace.PitchPlan);
            var max = Math.Min(maximumLag, frameLength);
            // real[0] is the frame energy, so a near-silent frame or an empty lag range gives
            // false.
            if (minimumLag >= max || real[0] <= 0.00000001f) return false;
            var best = float.NegativeInfinity;
            for (var i = minimumLag; i < max; i++)
                if (real[i] > best) { best = real[i]; lag = i; }
            confidence = best / Math.Max(real[0], 0.00000001f);
            // A best lag of zero is reported as failure.
            return lag > 0;
        }

        /// <summary>
        /// Lazily creates the calling thread's workspace on first use.
        /// </summary>
        private static FftWorkspace GetWorkspace() => threadWorkspace ?? (threadWorkspace = new FftWorkspace());

        /// <summary>
        /// Holds the precomputed bit-reversal permutation and per-stage twiddles for one
        /// power-of-two size greater than 1.
        /// </summary>
        private sealed class FftPlan
        {
            public readonly int Count;
            public readonly int[] BitReversal;
            public readonly FftStage[] Stages;

            public FftPlan(int count)
            {
                if (count <= 1 || (count & (count - 1)) != 0) throw new ArgumentOutOfRangeException("count");
                Count = count;
                BitReversal = new int[count];
                // j tracks the bit reversal of i incrementally. Clearing set bits from the top
                // down and then setting the first clear one is an increment done from the high
                // end.
                for (int i = 1, j = 0; i < count; i++)
                {
                    var bit = count >> 1;
                    for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                    j ^= bit;
                    BitReversal[i] = j;
                }
                var stageCount = 0;
                // Creates one stage per doubling from 2 to count, log2(count) stages in all: 12
                // for 4096.
                for (var size = 2; size <= count; size <<= 1) stageCount++;
                Stages = new FftStage[stageCount];
                var stage = 0;
                for (var size = 2; size <= count; size <<= 1) Stages[stage++] = new FftStage(size);
            }
        }

        private sealed class FftStage
        {
            public readonly int Size, Half;
            public readonly float[] PhaseReal, PhaseImaginary;

            /// <summary>
            /// Builds twiddles e^(-2πij/size) for j &lt; size/2 by repeated complex multiplication
            /// with the unit step, instead of a cos/sin call per entry.
            /// </summary>
            public FftStage(int size)
            {
                Size = size;
                Half = size >> 1;
                PhaseReal = new float[Half];
                PhaseImaginary = new float[Half];
                var angle = -2.0 * Math.PI / size;
                var cr = (float)Math.Cos(angle);
                var ci = (float)Math.Sin(angle);
                float pr = 1f, pi = 0f;
                for (var j = 0; j < Half; j++)
                {
                    PhaseReal[j] = pr;
                    PhaseImaginary[j] = pi;
                    var next = pr * cr - pi * ci;
                    pi = pr * ci + pi * cr;
                    pr = next;
                }
            }
        }

        private static float Hann(int index) => HannWindow[index];

        private static float[] CreateHannWindow()
        {
            var values = new float[FftSize];
            // Periodic Hann window: divides by FftSize, not FftSize - 1.
            for (var i = 0; i < values.Length; i++) values[i] = 0.5f - 0.5f * (float)Math.Cos(2.0 * Math.PI * i / FftSize);
            return values;
        }

        /// <summary>
        /// Sums squared Hann windows over all 340 frame positions. With hop 1024 = 4096 / 4, the
        /// interior sum is the constant 1.5, tapering at both ends.
        /// </summary>
        private static float[] CreateHannEnvelope()
        {
            var envelope = new float[OverlapLength];
            for (var frame = 0; frame < FullFrameCount; frame++)
            {
                var start = frame * HopLength;
                for (var point = 0; point < FftSize; point++)
                {
                    var value = HannWindow[point];
                    envelope[start + point] += value * value;
                }
            }
            return envelope;
        }

        /// <summary>
        /// In-place iterative radix-2 FFT: a bit-reversal reorder, then butterflies for each stage.
        /// The inverse conjugates the twiddles and scales by 1/size.
        /// </summary>
        private static void Transform(float[] real, float[] imaginary, bool inverse, FftPlan plan)
        {
            var size = real.Length;
            if (imaginary.Length != size || plan.Count != size) throw new ArgumentException("Invalid FFT workspace.");
            for (var i = 1; i < size; i++)
            {
                var j = plan.BitReversal[i];
                // The i < j test swaps each pair only once.
                if (i < j)
                {
                    var value = real[i]; real[i] = real[j]; real[j] = value;
                    value = imaginary[i]; imaginary[i] = imaginary[j]; imaginary[j] = value;
                }
            }
            for (var stageIndex = 0; stageIndex < plan.Stages.Length; stageIndex++)
            {
                var stage = plan.Stages[stageIndex];
                for (var block = 0; block < size; block += stage.Size)
                for (var j = 0; j < stage.Half; j++)
                {
                    var cr = stage.PhaseReal[j];
                    var ci = inverse ? -stage.PhaseImaginary[j] : stage.PhaseImaginary[j];
                    var even = block + j;
                    var odd = even + stage.Half;
                    // Butterfly: rotates the odd element by the twiddle, then stores even minus it
                    // and even plus it.
                    var vr = real[odd] * cr - imaginary[odd] * ci;
                    var vi = real[odd] * ci + imaginary[odd] * cr;
                    real[odd] = real[even] - vr; imaginary[odd] = imaginary[even] - vi;
                    real[even] += vr; imaginary[even] += vi;
                }
            }
            if (!inverse) return;
            var scale = 1f / size;
            for (var i = 0; i < size; i++) { real[i] *= scale; imaginary[i] *= scale; }
        }
    }
}
