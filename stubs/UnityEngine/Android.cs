// Stand-in for Unity's Android API on a stand-in device: AndroidJavaClass/AndroidJavaObject reach, by name, only
// the Java classes and methods that the project calls (MediaStore rows from a music folder, content and asset
// streams, the app's package picker plugin (Plugins/Android/SpatialMusicPackagePicker.java) answered by the player,
// ExecuTorch running a plain stand-in of htdemucs_core), and the permission dialog answers as the player says
// (allow by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class AndroidJavaException : Exception
    {
        internal AndroidJavaException(string message) : base(message)
        {
        }
    }

    public class AndroidJavaObject : IDisposable
    {
        internal object target;

        internal AndroidJavaObject(object target)
        {
            this.target = target;
        }

        public AndroidJavaObject(string className, params object[] args)
        {
            target = AndroidDevice.Construct(className, Unwrap(args));
        }

        /// <summary>
        /// Methods are found by reflection on the emulated C# class by name and argument count
        /// alone, taking the first match. Unity resolves a Java method by name and a JNI signature
        /// built from the argument types.
        /// </summary>
        public T Call<T>(string methodName, params object[] args) => Wrap<T>(AndroidDevice.Invoke(target, target.GetType(), methodName, Unwrap(args)));
        public void Call(string methodName, params object[] args) => AndroidDevice.Invoke(target, target.GetType(), methodName, Unwrap(args));

        /// <summary>
        /// Empty in this stub; Unity's Dispose releases the object's JNI reference.
        /// </summary>
        public void Dispose()
        {
        }

        internal static object[] Unwrap(object[] args)
        {
            return (args ?? new object[] { null }).Select(a => a is AndroidJavaObject o ? o.target : a is AndroidJavaObject[] array ? array.Select(e => e?.target).ToArray() : a).ToArray();
        }

        internal static T Wrap<T>(object value)
        {
            if (typeof(T) == typeof(AndroidJavaObject))
            {
                return value == null ? default : (T)(object)new AndroidJavaObject(value);
            }

            if (typeof(T) == typeof(AndroidJavaObject[]))
            {
                return value == null ? default : (T)(object)((object[])value).Select(e => e == null ? null : new AndroidJavaObject(e)).ToArray();
            }

            return value == null ? default : value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        private readonly Type javaClass;

        public AndroidJavaClass(string className) : base((object)null)
        {
            javaClass = AndroidDevice.Class(className);
        }

        public T CallStatic<T>(string methodName, params object[] args) => Wrap<T>(AndroidDevice.Invoke(null, javaClass, methodName, Unwrap(args)));
        public void CallStatic(string methodName, params object[] args) => AndroidDevice.Invoke(null, javaClass, methodName, Unwrap(args));
        public T GetStatic<T>(string fieldName) => Wrap<T>(AndroidDevice.Field(null, javaClass, fieldName));
    }

    public static class AndroidJNI
    {
        /// <summary>
        /// Returns 0 without attaching anything, whereas Unity's attaches the thread to the Java
        /// VM.
        /// </summary>
        public static int AttachCurrentThread() => 0;
        public static int DetachCurrentThread() => 0;
    }

    /// <summary>Stand-in only: the emulated phone, set up by the player's android scene and answered by its commands.</summary>
    public static class AndroidDevice
    {
        private static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>
        {
            ["com.unity3d.player.UnityPlayer"] = typeof(UnityPlayer),
            ["android.provider.MediaStore$Audio$Media"] = typeof(MediaStoreAudioMedia),
            ["android.content.ContentUris"] = typeof(ContentUris),
            ["android.net.Uri"] = typeof(JavaUri),
            ["java.io.FileOutputStream"] = typeof(FileOutputStream),
            ["org.pytorch.executorch.Module"] = typeof(ExecuTorchModule),
            ["org.pytorch.executorch.Tensor"] = typeof(Tensor),
            ["org.pytorch.executorch.EValue"] = typeof(EValue),
            ["com.spatialmusic.android.SpatialMusicPackagePicker"] = typeof(PackagePicker),
        };

        internal static readonly HashSet<string> granted = new HashSet<string>();
        private static readonly Queue<bool> permissionAnswers = new Queue<bool>();
        private static readonly Queue<string> pickAnswers = new Queue<string>();
        private static bool pickerOpen;
        private static string pickerCacheDirectory;
        private static string pickerResult;

        // The folder whose audio files the MediaStore lists.
        private static string musicFolder;

        public static void Reset(string musicFolder)
        {
            AndroidDevice.musicFolder = musicFolder;
            granted.Clear();
            permissionAnswers.Clear();
            pickAnswers.Clear();
            pickerOpen = false;
            pickerResult = null;
        }

        /// <summary>Answers the next permission dialog.</summary>
        public static void AnswerPermission(bool allow) => permissionAnswers.Enqueue(allow);

        internal static bool AskPermission(string permission)
        {
            bool allow = permissionAnswers.Count == 0 || permissionAnswers.Dequeue();
            if (allow)
            {
                granted.Add(permission);
            }

            return allow;
        }

        /// <summary>Answers the open package picker, or the next one: a file path, or null to cancel.</summary>
        public static void AnswerPicker(string path)
        {
            pickAnswers.Enqueue(path);
            ResolvePicker();
        }

        internal static Type Class(string className)
        {
            return classes.TryGetValue(className, out Type type) ? type : throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
        }

        internal static object Construct(string className, object[] args) => Activator.CreateInstance(Class(className), args);

        internal static object Invoke(object target, Type type, string name, object[] args)
        {
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length && m.IsStatic == (target == null))
                ?? throw new AndroidJavaException("java.lang.NoSuchMethodError: " + name);
            ParameterInfo[] parameters = method.GetParameters();
            object[] converted = args.Select((a, i) => a == null || parameters[i].ParameterType.IsInstanceOfType(a) ? a : Convert.ChangeType(a, parameters[i].ParameterType)).ToArray();
            try
            {
                return method.Invoke(target, converted);
            }
            catch (TargetInvocationException exception)
            {
                throw new AndroidJavaException(exception.InnerException.GetType().Name + ": " + exception.InnerException.Message);
            }
        }

        internal static object Field(object target, Type type, string name)
        {
            PropertyInfo property = type.GetProperty(name) ?? throw new AndroidJavaException("java.lang.NoSuchFieldError: " + name);
            return property.GetValue(target);
        }

        private static void ResolvePicker()
        {
            if (!pickerOpen || pickAnswers.Count == 0)
            {
                return;
            }

            pickerOpen = false;
            string chosen = pickAnswers.Dequeue();
            if (chosen == null)
            {
                pickerResult = "CANCELLED|";
                return;
            }

            try
            {
                string copy = Path.Combine(pickerCacheDirectory, "picked-" + Guid.NewGuid().ToString("N") + Path.GetExtension(chosen));
                File.Copy(chosen, copy);
                pickerResult = "OK|" + copy;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                pickerResult = "ERROR|The selected file could not be copied: " + exception.Message;
            }
        }

        // The emulated Java classes; their members carry the Java names that the project calls.
        public static class UnityPlayer
        {
            public static Activity currentActivity { get; } = new Activity();
        }

        public sealed class Activity
        {
            public ContentResolver getContentResolver() => new ContentResolver();
            public AssetManager getAssets() => new AssetManager();
        }

        public static class MediaStoreAudioMedia
        {
            public static JavaUri EXTERNAL_CONTENT_URI { get; } = new JavaUri("content://media/external/audio/media");
        }

        public static class ContentUris
        {
            public static JavaUri withAppendedId(JavaUri uri, long id) => new JavaUri(uri.toString() + "/" + id);
        }

        public sealed class JavaUri
        {
            private readonly string value;

            public JavaUri(string value)
            {
                this.value = value;
            }

            public static JavaUri parse(string value) => new JavaUri(value);
            public string toString() => value;
        }

        public sealed class ContentResolver
        {
            private static string[] Files()
            {
                if (string.IsNullOrEmpty(musicFolder) || !Directory.Exists(musicFolder))
                {
                    return new string[0];
                }

                return Directory.GetFiles(musicFolder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            }

            /// <summary>
            /// Only the permission is checked; uri, selection, selectionArgs and sortOrder are
            /// ignored. Every file in the folder is listed with _id given by ordinal file order,
            /// then sorted by title ignoring case, and projection only fixes the column order.
            /// Android's resolver applies those arguments, and on missing permission it throws
            /// SecurityException, not the InvalidOperationException used here.
            /// </summary>
            public Cursor query(JavaUri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
            {
                if (!granted.Contains("android.permission.READ_MEDIA_AUDIO"))
                {
                    throw new InvalidOperationException("java.lang.SecurityException: Permission Denial: reading MediaStore requires READ_MEDIA_AUDIO");
                }

                string[] files = Files();
                var rows = new List<Dictionary<string, object>>();
                for (int i = 0; i < files.Length; i++)
                {
                    AudioClip clip = AudioDecoder.Load(files[i], AudioDecoder.FromExtension(files[i]), out _);
                    rows.Add(new Dictionary<string, object>
                    {
                        ["_id"] = (long)(i + 1),
                        ["title"] = Path.GetFileNameWithoutExtension(files[i]),
                        ["artist"] = "<unknown>",
                        ["_display_name"] = Path.GetFileName(files[i]),
                        ["mime_type"] = MimeType(files[i]),
                        ["duration"] = clip != null ? (long)(clip.length * 1000d) : 0L,
                        ["_size"] = new FileInfo(files[i]).Length,
                    });
                }

                return new Cursor(projection, rows.OrderBy(r => (string)r["title"], StringComparer.OrdinalIgnoreCase).ToList());
            }

            public JavaInputStream openInputStream(JavaUri uri)
            {
                string[] files = Files();
                string text = uri.toString();
                // Only the number after the last slash is read, as a 1-based index into the sorted
                // file list, and the rest of the uri is ignored. Android resolves the whole
                // content uri.
                int id = int.TryParse(text.Substring(text.LastIndexOf('/') + 1), out int parsed) ? parsed : 0;
                if (!granted.Contains("android.permission.READ_MEDIA_AUDIO") || id < 1 || id > files.Length)
                {
                    throw new FileNotFoundException("java.io.FileNotFoundException: " + text);
                }

                return new JavaInputStream(File.OpenRead(files[id - 1]));
            }

            private static string MimeType(string path)
            {
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".mp3":
                        return "audio/mpeg";
                    case ".ogg":
                        return "audio/ogg";
                    case ".wav":
                        return "audio/x-wav";
                    default:
                        return "application/octet-stream";
                }
            }
        }

        public sealed class Cursor
        {
            private readonly string[] columns;
            private readonly List<Dictionary<string, object>> rows;
            private int position = -1;

            internal Cursor(string[] columns, List<Dictionary<string, object>> rows)
            {
                this.columns = columns;
                this.rows = rows;
            }

            public bool moveToNext() => ++position < rows.Count;

            public int getColumnIndexOrThrow(string name)
            {
                int index = Array.IndexOf(columns, name);
                return index >= 0 ? index : throw new ArgumentException("column '" + name + "' does not exist");
            }

            public long getLong(int column) => Convert.ToInt64(rows[position][columns[column]]);
            public string getString(int column) => Convert.ToString(rows[position][columns[column]]);

            /// <summary>
            /// Empty in this stub; Android's Cursor.close releases the cursor's resources.
            /// </summary>
            public void close()
            {
            }
        }

        public sealed class AssetManager
        {
            public JavaInputStream open(string name)
            {
                string path = Path.Combine(Application.streamingAssetsPath, name);
                return File.Exists(path) ? new JavaInputStream(File.OpenRead(path)) : throw new FileNotFoundException("java.io.FileNotFoundException: " + name);
            }
        }

        public sealed class JavaInputStream
        {
            private readonly Stream stream;

            internal JavaInputStream(Stream stream)
            {
                this.stream = stream;
            }

            public long transferTo(FileOutputStream output)
            {
                long before = output.stream.Length;
                stream.CopyTo(output.stream);
                return output.stream.Length - before;
            }

            public void close() => stream.Dispose();
        }

        public sealed class FileOutputStream
        {
            internal readonly FileStream stream;

            public FileOutputStream(string path)
            {
                stream = File.Create(path);
            }

            public void close() => stream.Dispose();
        }

        public sealed class Tensor
        {
            private readonly float[] data;

            private Tensor(float[] data, long[] shape)
            {
                if (data.Length != shape.Aggregate(1L, (a, b) => a * b))
                {
                    throw new ArgumentException("Tensor data does not match its shape");
                }

                this.data = data;
            }

            public static Tensor fromBlob(float[] data, long[] shape) => new Tensor(data, shape);
            public float[] getDataAsFloatArray() => data;
        }

        public sealed class EValue
        {
            private readonly Tensor tensor;

            private EValue(Tensor tensor)
            {
                this.tensor = tensor;
            }

            public static EValue from(Tensor tensor) => new EValue(tensor);
            public Tensor toTensor() => tensor;
        }

        /// <summary>
        /// ExecuTorch's Module running a plain stand-in of htdemucs_core (no weights exist here): the four sources
        /// (drums, bass, other, vocals) are frequency-band masks of the input spectrogram; the time branch is zero.
        /// </summary>
        public sealed class ExecuTorchModule
        {
            private const int Bins = 2048;
            private const int Frames = 336;
            private const int Samples = 343980;
            private static readonly float[] BandEdgesHz = { 150f, 2500f, 7000f };

            public static ExecuTorchModule load(string path)
            {
                return File.Exists(path) ? new ExecuTorchModule() : throw new FileNotFoundException("Cannot load model " + path);
            }

            public EValue[] forward(object[] inputs)
            {
                float[] spectrogram = ((EValue)inputs[1]).toTensor().getDataAsFloatArray();
                if (spectrogram.Length != 4 * Bins * Frames)
                {
                    throw new ArgumentException("htdemucs_core expects a [1,4,2048,336] spectrogram");
                }

                var frequency = new float[4 * spectrogram.Length];
                for (int bin = 0; bin < Bins; bin++)
                {
                    int source = SourceOf(bin * 44100f / 4096f);
                    for (int channel = 0; channel < 4; channel++)
                    {
                        Array.Copy(spectrogram, (channel * Bins + bin) * Frames, frequency, ((source * 4 + channel) * Bins + bin) * Frames, Frames);
                    }
                }

                return new[] { EValue.from(Tensor.fromBlob(frequency, new long[] { 1, 4, 4, Bins, Frames })), EValue.from(Tensor.fromBlob(new float[4 * 2 * Samples], new long[] { 1, 4, 2, Samples })) };
            }

            /// <summary>
            /// Empty in this stub; ExecuTorch's Module.destroy frees the native module.
            /// </summary>
            public void destroy()
            {
            }

            // Source order of htdemucs: drums, bass, other, vocals.
            private static int SourceOf(float hz) => hz < BandEdgesHz[0] ? 1 : hz < BandEdgesHz[1] ? 3 : hz < BandEdgesHz[2] ? 2 : 0;
        }

        /// <summary>Stands for the app's Java plugin (Assets/Plugins/Android/SpatialMusicPackagePicker.java): the
        /// document picker is answered by the player, and the chosen file is copied into the cache.</summary>
        public static class PackagePicker
        {
            public static void open(Activity activity, string extension, string cacheDirectory)
            {
                pickerOpen = true;
                pickerCacheDirectory = cacheDirectory;
                ResolvePicker();
            }

            public static string consumeResult()
            {
                string result = pickerResult;
                pickerResult = null;
                return result;
            }
        }
    }
}

namespace UnityEngine.Android
{
    public class PermissionCallbacks
    {
        public event Action<string> PermissionGranted;
        public event Action<string> PermissionDenied;
        public event Action<string> PermissionDeniedAndDontAskAgain;

        internal void Answer(string permission, bool allowed)
        {
            (allowed ? PermissionGranted : PermissionDenied)?.Invoke(permission);
        }
    }

    public struct Permission
    {
        public static bool HasUserAuthorizedPermission(string permission) => AndroidDevice.granted.Contains(permission);

        /// <summary>
        /// The answer comes at once from the queued answers, allowing when none are queued, and the
        /// callback runs before this call returns. In Unity, the system dialog appears and the
        /// callbacks arrive later. PermissionDeniedAndDontAskAgain is never raised here, unlike in
        /// Unity.
        /// </summary>
        public static void RequestUserPermission(string permission, PermissionCallbacks callbacks)
        {
            bool allowed = AndroidDevice.AskPermission(permission);
            callbacks?.Answer(permission, allowed);
        }
    }
}
