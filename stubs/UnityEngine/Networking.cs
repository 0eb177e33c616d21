// Stand-in for Unity's UnityWebRequest for local files: GetAudioClip decodes WAV (own reader), MPEG (NLayer) and
// Ogg Vorbis (NVorbis) from file:// URIs when the request is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        internal AudioType audioType;

        /// <summary>
        /// streamAudio is stored but never read: the whole file is always decoded up front.
        /// </summary>
        public bool streamAudio { get; set; }

        /// <summary>
        /// Returns null when the handler holds no clip, where Unity throws for a request that has
        /// not finished.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// ProtocolError, which Unity's enum also has, is absent here, since no HTTP request is
        /// ever made.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string url;

        /// <summary>
        /// The constructor is internal here, while Unity's UnityWebRequest has public constructors;
        /// requests come only from UnityWebRequestMultimedia.GetAudioClip.
        /// </summary>
        internal UnityWebRequest(string url)
        {
            this.url = url;
        }

        public DownloadHandler downloadHandler { get; internal set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>
        /// Runs to completion inside this call, reading and decoding the file before returning an
        /// operation already marked done, unlike Unity, where the request finishes on later frames;
        /// only a file URI that points to an existing file can succeed, and any other scheme gives
        /// ConnectionError.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path;
            try
            {
                Uri uri = new Uri(url);
                path = uri.IsFile ? uri.LocalPath : null;
            }
            catch (UriFormatException exception)
            {
                return Finish(Result.ConnectionError, exception.Message);
            }

            if (path == null || !File.Exists(path))
            {
                return Finish(Result.ConnectionError, "Cannot connect to destination host");
            }

            if (downloadHandler is DownloadHandlerAudioClip audio)
            {
                audio.clip = AudioDecoder.Load(path, audio.audioType, out string decodeError);
                if (audio.clip == null)
                {
                    return Finish(Result.DataProcessingError, decodeError);
                }
            }

            return Finish(Result.Success, null);
        }

        private UnityWebRequestAsyncOperation Finish(Result outcome, string message)
        {
            result = outcome;
            error = message;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip { audioType = audioType } };
        }
    }

    /// <summary>Stand-in only: decodes an audio file into a clip, as Unity's audio importer and decoder do.</summary>
    public static class AudioDecoder
    {
        public static AudioClip Load(string path, AudioType type, out string error)
        {
            try
            {
                if (type == AudioType.UNKNOWN)
                {
                    type = FromExtension(path);
                }

                float[] samples;
                int channels;
                int frequency;
                switch (type)
                {
                    case AudioType.WAV:
                        ReadWav(File.ReadAllBytes(path), out samples, out channels, out frequency);
                        break;
                    case AudioType.MPEG:
                        ReadMpeg(path, out samples, out channels, out frequency);
                        break;
                    case AudioType.OGGVORBIS:
                        ReadVorbis(path, out samples, out channels, out frequency);
                        break;
                    default:
                        error = "Unsupported audio type";
                        return null;
                }

                if (channels <= 0 || frequency <= 0 || samples.Length < channels)
                {
                    error = "Audio data is empty";
                    return null;
                }

                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, frequency, false);
                clip.SetData(samples, 0);
                error = string.Empty;
                return clip;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is EndOfStreamException || exception is IOException || exception is ArgumentException || exception is InvalidOperationException || exception is IndexOutOfRangeException || exception is NotSupportedException)
            {
                error = "Error decoding audio: " + exception.Message;
                return null;
            }
        }

        public static AudioType FromExtension(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                    return AudioType.WAV;
                case ".mp3":
                    return AudioType.MPEG;
                case ".ogg":
                    return AudioType.OGGVORBIS;
                default:
                    return AudioType.UNKNOWN;
            }
        }

        private static void ReadWav(byte[] bytes, out float[] samples, out int channels, out int frequency)
        {
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            {
                throw new InvalidDataException("not a RIFF/WAVE file");
            }

            int format = 0;
            int bits = 0;
            channels = 0;
            frequency = 0;
            int offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, offset, 4);
                int size = BitConverter.ToInt32(bytes, offset + 4);
                int body = offset + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    frequency = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    if (format == 0xFFFE && size >= 26)
                    {
                        format = BitConverter.ToUInt16(bytes, body + 24);
                    }
                }
                else if (id == "data")
                {
                    int length = Math.Min(size < 0 ? int.MaxValue : size, bytes.Length - body);
                    samples = Decode(bytes, body, length, format, bits);
                    return;
                }

                offset = body + size + (size & 1);
            }

            throw new InvalidDataException("no data chunk");
        }

        private static float[] Decode(byte[] bytes, int start, int length, int format, int bits)
        {
            int width = bits / 8;
            if (width == 0 || (format != 1 && format != 3))
            {
                throw new InvalidDataException("unsupported WAV encoding");
            }

            float[] samples = new float[length / width];
            for (int i = 0; i < samples.Length; i++)
            {
                int at = start + i * width;
                if (format == 3 && bits == 32)
                {
                    samples[i] = BitConverter.ToSingle(bytes, at);
                }
                else if (bits == 8)
                {
                    samples[i] = (bytes[at] - 128) / 128f;
                }
                else if (bits == 16)
                {
                    samples[i] = BitConverter.ToInt16(bytes, at) / 32768f;
                }
                else if (bits == 24)
                {
                    samples[i] = ((bytes[at] << 8 | bytes[at + 1] << 16 | bytes[at + 2] << 24) >> 8) / 8388608f;
                }
                else if (bits == 32)
                {
                    samples[i] = BitConverter.ToInt32(bytes, at) / 2147483648f;
                }
                else
                {
                    throw new InvalidDataException("unsupported WAV bit depth");
                }
            }

            return samples;
        }

        private static void ReadMpeg(string path, out float[] samples, out int channels, out int frequency)
        {
            using (NLayer.MpegFile file = new NLayer.MpegFile(path))
            {
                channels = file.Channels;
                frequency = file.SampleRate;
                samples = ReadAll((buffer, count) => file.ReadSamples(buffer, 0, count));
            }
        }

        private static void ReadVorbis(string path, out float[] samples, out int channels, out int frequency)
        {
            using (NVorbis.VorbisReader reader = new NVorbis.VorbisReader(path))
            {
                channels = reader.Channels;
                frequency = reader.SampleRate;
                samples = ReadAll((buffer, count) => reader.ReadSamples(buffer, 0, count));
            }
        }

        private static float[] ReadAll(Func<float[], int, int> read)
        {
            List<float> all = new List<float>();
            float[] buffer = new float[16384];
            int count;
            while ((count = read(buffer, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    all.Add(buffer[i]);
                }
            }

            return all.ToArray();
        }
    }
}
