using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace SpatialBehaviorEngine.Apps.SpatialMusicAndroid
{
    [Serializable]
    public sealed class AndroidDeviceSongInfo
    {
        public long mediaId;
        public string title = string.Empty;
        public string artist = string.Empty;
        public string displayName = string.Empty;
        public string mimeType = string.Empty;
        public string contentUri = string.Empty;
        public long durationMilliseconds;
        public long sizeBytes;

        public string DisplayLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(artist) && artist != "<unknown>")
                {
                    return title + "  •  " + artist;
                }

                return title;
            }
        }
    }

    public static class AndroidDeviceSongLibrary
    {
        private const string ReadMediaAudioPermission = "android.permission.READ_MEDIA_AUDIO";
        private const long MaximumImportBytes = 512L * 1024L * 1024L;
        private const long MinimumSongDurationMilliseconds = 10000L;

        public static bool IsAvailable => false;
        public static bool HasAudioLibraryPermission() => false;

        public static void RequestAudioLibraryPermission(Action granted, Action denied)
        {
            denied?.Invoke();
        }

        public static List<AndroidDeviceSongInfo> QueryMusic(int maximumResults, out string error)
        {
            List<AndroidDeviceSongInfo> result = new List<AndroidDeviceSongInfo>();
            error = "Device music search is available only on Android.";
            return result;
        }

        public static bool IsVisibleInScan(AndroidDeviceSongInfo song)
        {
            return song != null
                   && song.durationMilliseconds > MinimumSongDurationMilliseconds
                   && song.sizeBytes > 0
                   && song.sizeBytes <= MaximumImportBytes
                   && TryGetSupportedAudioFormat(song, out _, out _);
        }

        public static IEnumerator LoadAudioClip(
            AndroidDeviceSongInfo song,
            Action<AudioClip> completed,
            Action<string> failed)
        {
            if (song == null || string.IsNullOrWhiteSpace(song.contentUri))
            {
                failed?.Invoke("The selected device song is unavailable.");
                yield break;
            }

            if (song.sizeBytes > MaximumImportBytes)
            {
                failed?.Invoke("The selected song is larger than 512 MB.");
                yield break;
            }

            if (!TryGetSupportedAudioFormat(song, out string canonicalExtension, out AudioType audioType))
            {
                failed?.Invoke("This audio format is not supported. Choose an MP3, Ogg, or WAV file.");
                yield break;
            }

            string cachePath = Path.Combine(
                Application.temporaryCachePath,
                "spatialmusic_device_" + song.mediaId + canonicalExtension);

            failed?.Invoke("Device song loading is available only on Android.");
            yield break;
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool TryGetSupportedAudioFormat(
            AndroidDeviceSongInfo song,
            out string canonicalExtension,
            out AudioType audioType)
        {
            canonicalExtension = string.Empty;
            audioType = AudioType.UNKNOWN;

            if (song == null)
            {
                return false;
            }

            string extension = (Path.GetExtension(song.displayName) ?? string.Empty).ToLowerInvariant();

            if (!string.IsNullOrWhiteSpace(extension))
            {
                switch (extension)
                {
                    case ".mp3":
                        canonicalExtension = ".mp3";
                        audioType = AudioType.MPEG;
                        return IsMimeCompatible(song.mimeType, audioType);

                    case ".ogg":
                    case ".oga":
                        canonicalExtension = ".ogg";
                        audioType = AudioType.OGGVORBIS;
                        return IsMimeCompatible(song.mimeType, audioType);

                    case ".wav":
                    case ".wave":
                        canonicalExtension = ".wav";
                        audioType = AudioType.WAV;
                        return IsMimeCompatible(song.mimeType, audioType);

                    default:
                        return false;
                }
            }

            switch ((song.mimeType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "audio/mpeg":
                case "audio/mp3":
                case "audio/x-mp3":
                    canonicalExtension = ".mp3";
                    audioType = AudioType.MPEG;
                    return true;

                case "audio/ogg":
                case "application/ogg":
                    canonicalExtension = ".ogg";
                    audioType = AudioType.OGGVORBIS;
                    return true;

                case "audio/wav":
                case "audio/wave":
                case "audio/x-wav":
                case "audio/vnd.wave":
                    canonicalExtension = ".wav";
                    audioType = AudioType.WAV;
                    return true;

                default:
                    return false;
            }
        }

        private static bool IsMimeCompatible(string rawMimeType, AudioType extensionAudioType)
        {
            string mimeType = (rawMimeType ?? string.Empty).Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(mimeType)
                || mimeType == "application/octet-stream"
                || mimeType == "audio/*")
            {
                return true;
            }

            switch (mimeType)
            {
                case "audio/mpeg":
                case "audio/mp3":
                case "audio/x-mp3":
                    return extensionAudioType == AudioType.MPEG;

                case "audio/ogg":
                case "application/ogg":
                    return extensionAudioType == AudioType.OGGVORBIS;

                case "audio/wav":
                case "audio/wave":
                case "audio/x-wav":
                case "audio/vnd.wave":
                    return extensionAudioType == AudioType.WAV;

                default:
                    return false;
            }
        }
    }
}
