/*
 * Lists songs from the Android device music library and loads a chosen one into a Unity AudioClip.
 * QueryMusic reads MediaStore rows into AndroidDeviceSongInfo records, adds a content URI to each,
 * and keeps only rows that pass IsVisibleInScan. LoadAudioClip is a coroutine. It re-checks the
 * size and format, copies the content URI into a temporary cache file with TryCopyContent, and
 * decodes that file with UnityWebRequest. It deletes the file afterwards. Both paths share one
 * format rule, TryGetSupportedAudioFormat with IsMimeCompatible, and each call opens its own
 * ContentResolver, so no state is shared between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Android;
using UnityEngine.Networking;

namespace SpatialBehaviorEngine.Apps.SpatialMusicAndroid
{
    /// <summary>
    /// One MediaStore audio row as filled in by QueryMusic. The string fields start empty, and null
    /// cursor strings are replaced with empty ones, so callers never see null text.
    /// </summary>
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

        /// <summary>
        /// Adds the artist only when it is non-blank and not the literal "&lt;unknown&gt;"
        /// placeholder. For example, title "Song" with artist "&lt;unknown&gt;" gives just "Song".
        /// </summary>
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
        /// <summary>
        /// 512 * 1024 * 1024 = 536,870,912 bytes. Both the scan filter and the loader reject songs
        /// above this size.
        /// </summary>
        private const long MaximumImportBytes = 512L * 1024L * 1024L;
        /// <summary>
        /// The scan filter compares with a strict greater-than, so a song of exactly 10000 ms is
        /// hidden.
        /// </summary>
        private const long MinimumSongDurationMilliseconds = 10000L;

        /// <summary>
        /// QueryMusic reads the cursor by position in this array, so index 0 must stay the id and
        /// index 6 the size. Reordering it would mix up the fields.
        /// </summary>
        private static readonly string[] MediaColumns =
        {
            "_id", "title", "artist", "_display_name", "mime_type", "duration", "_size"
        };

        public static bool IsAvailable => Application.platform == RuntimePlatform.Android;
        public static bool HasAudioLibraryPermission() => Permission.HasUserAuthorizedPermission(ReadMediaAudioPermission);

        /// <summary>
        /// Denial and "don't ask again" both go to denied, so the caller cannot tell them apart.
        /// The callbacks fire later, after the user answers.
        /// </summary>
        public static void RequestAudioLibraryPermission(Action granted, Action denied)
        {
            PermissionCallbacks callbacks = new PermissionCallbacks();
            callbacks.PermissionGranted += permission => granted?.Invoke();
            callbacks.PermissionDenied += permission => denied?.Invoke();
            callbacks.PermissionDeniedAndDontAskAgain += permission => denied?.Invoke();
            Permission.RequestUserPermission(ReadMediaAudioPermission, callbacks);
        }

        /// <summary>
        /// Returns up to maximumResults songs that pass the filter, sorted by title and limited to
        /// rows flagged as music. The limit counts accepted songs, not rows read. On an exception,
        /// the songs gathered so far are still returned, along with the message in error.
        /// </summary>
        public static List<AndroidDeviceSongInfo> QueryMusic(int maximumResults, out string error)
        {
            List<AndroidDeviceSongInfo> result = new List<AndroidDeviceSongInfo>();
            try
            {
                using (AndroidJavaObject resolver = GetContentResolver())
                using (AndroidJavaClass media = new AndroidJavaClass("android.provider.MediaStore$Audio$Media"))
                using (AndroidJavaClass contentUris = new AndroidJavaClass("android.content.ContentUris"))
                using (AndroidJavaObject collection = media.GetStatic<AndroidJavaObject>("EXTERNAL_CONTENT_URI"))
                using (AndroidJavaObject cursor = resolver.Call<AndroidJavaObject>("query", collection, MediaColumns, "is_music != 0", null, "title ASC"))
                {
                    if (cursor == null)
                    {
                        error = "The device music library could not be opened.";
                        return result;
                    }

                    // Column indexes are looked up once, before the loop. getColumnIndexOrThrow
                    // throws for a missing column, which ends up in the catch below.
                    int[] columns = new int[MediaColumns.Length];
                    for (int index = 0; index < columns.Length; index++)
                    {
                        columns[index] = cursor.Call<int>("getColumnIndexOrThrow", MediaColumns[index]);
                    }

                    // The count is checked before moveToNext, so with a limit of zero or less no
                    // row is read, and reaching the limit never advances the cursor further.
                    while (result.Count < maximumResults && cursor.Call<bool>("moveToNext"))
                    {
                        AndroidDeviceSongInfo song = new AndroidDeviceSongInfo
                        {
                            mediaId = cursor.Call<long>("getLong", columns[0]),
                            title = cursor.Call<string>("getString", columns[1]) ?? string.Empty,
                            artist = cursor.Call<string>("getString", columns[2]) ?? string.Empty,
                            displayName = cursor.Call<string>("getString", columns[3]) ?? string.Empty,
                            mimeType = cursor.Call<string>("getString", columns[4]) ?? string.Empty,
                            durationMilliseconds = cursor.Call<long>("getLong", columns[5]),
                            sizeBytes = cursor.Call<long>("getLong", columns[6])
                        };
                        // Builds the row's content URI by appending the id to the collection URI,
                        // e.g. id 42 adds "/42" to the end.
                        using (AndroidJavaObject uri = contentUris.CallStatic<AndroidJavaObject>("withAppendedId", collection, song.mediaId))
                        {
                            song.contentUri = uri.Call<string>("toString");
                        }

                        // Filtering runs after contentUri is set, so every kept song can be passed
                        // straight to LoadAudioClip.
                        if (IsVisibleInScan(song))
                        {
                            result.Add(song);
                        }
                    }

                    // Closes the Java cursor explicitly. Disposing the C# wrapper only releases
                    // its reference.
                    cursor.Call("close");
                }

                // Reached only when no exception occurred. The null-cursor case has already
                // returned with its own message.
                error = string.Empty;
            }
            catch (Exception exception)
            {
                error = "Could not search the device music library: " + exception.Message;
            }

            return result;
        }

        /// <summary>
        /// Hides songs of 10 s or less, empty or oversized files, and formats the loader cannot
        /// decode. The loader itself re-checks only the size limit and the format.
        /// </summary>
        public static bool IsVisibleInScan(AndroidDeviceSongInfo song)
        {
            return song != null
                   && song.durationMilliseconds > MinimumSongDurationMilliseconds
                   && song.sizeBytes > 0
                   && song.sizeBytes <= MaximumImportBytes
                   && TryGetSupportedAudioFormat(song, out _, out _);
        }

        /// <summary>
        /// Run with StartCoroutine. Each return path shown calls either failed or completed instead
        /// of throwing.
        /// </summary>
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

            // Checked again here because the song may not have come through the scan filter.
            if (song.sizeBytes > MaximumImportBytes)
            {
                failed?.Invoke("The selected song is larger than 512 MB.");
                yield break;
            }

            // The canonical extension names the cache file, so ".oga" or ".wave" sources are saved
            // as ".ogg" or ".wav" to match the decoder type.
            if (!TryGetSupportedAudioFormat(song, out string canonicalExtension, out AudioType audioType))
            {
                failed?.Invoke("This audio format is not supported. Choose an MP3, Ogg, or WAV file.");
                yield break;
            }

            // The cache name is keyed by media id, e.g. id 42 as MP3 becomes
            // spatialmusic_device_42.mp3.
            string cachePath = Path.Combine(
                Application.temporaryCachePath,
                "spatialmusic_device_" + song.mediaId + canonicalExtension);

            // Decoding reads the local file URI built below, so the content is copied first. The
            // copy runs synchronously within this frame, and a partial file is removed if it
            // fails.
            if (!TryCopyContent(song.contentUri, cachePath, out string copyError))
            {
                TryDeleteFile(cachePath);
                failed?.Invoke("Could not read the selected song: " + copyError);
                yield break;
            }

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(cachePath).AbsoluteUri, audioType))
            {
                yield return request.SendWebRequest();
                // The clip is taken only when the request succeeded, and the cache file is deleted
                // whether or not decoding worked.
                AudioClip clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
                TryDeleteFile(cachePath);
                if (clip == null)
                {
                    failed?.Invoke("The selected song could not be decoded: " + request.error);
                    yield break;
                }

                completed?.Invoke(clip);
            }
        }

        /// <summary>
        /// Streams bytes from the content URI to the file entirely on the Java side. Any Java
        /// exception arrives here as an Exception and becomes the returned error text.
        /// </summary>
        private static bool TryCopyContent(string contentUri, string path, out string error)
        {
            try
            {
                using (AndroidJavaObject resolver = GetContentResolver())
                using (AndroidJavaClass uriClass = new AndroidJavaClass("android.net.Uri"))
                using (AndroidJavaObject uri = uriClass.CallStatic<AndroidJavaObject>("parse", contentUri))
                using (AndroidJavaObject input = resolver.Call<AndroidJavaObject>("openInputStream", uri))
                using (AndroidJavaObject output = new AndroidJavaObject("java.io.FileOutputStream", path))
                {
                    // The finally block closes both streams even if the transfer throws, output
                    // first and then input.
                    try
                    {
                        input.Call<long>("transferTo", output);
                    }
                    finally
                    {
                        output.Call("close");
                        input.Call("close");
                    }
                }

                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned resolver and must dispose it. Both callers wrap it in
        /// using.
        /// </summary>
        private static AndroidJavaObject GetContentResolver()
        {
            using (AndroidJavaClass player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
            using (AndroidJavaObject activity = player.GetStatic<AndroidJavaObject>("currentActivity"))
            {
                return activity.Call<AndroidJavaObject>("getContentResolver");
            }
        }

        /// <summary>
        /// Best-effort cleanup that swallows errors, so a failed delete never replaces the message
        /// already being reported.
        /// </summary>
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

        /// <summary>
        /// A non-empty file-name extension decides the format and must agree with the MIME type. An
        /// unknown extension rejects the song even when the MIME type is supported. Only a name
        /// with no extension falls back to the MIME type alone. For example, "a.m4a" with
        /// "audio/mpeg" is rejected, while "track" with "audio/mpeg" becomes MP3.
        /// </summary>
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

            // GetExtension returns an empty string for a name with no dot, which sends the check
            // to the MIME switch below.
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
