// Stand-in for Unity: the frame loop that Unity runs (message methods by name, [DefaultExecutionOrder],
// coroutines), the virtual clock and the application settings. The player and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives the imitated Unity life cycle from calls made by the player and tests. While a scene
    /// loads, components are queued until EndScene wakes them in execution order. Each RunFrame
    /// advances a fixed 1/60 s clock and sends Start, Update, coroutine steps, LateUpdate and
    /// OnGUI, and objects destroyed during the frame go after it. Awake and Start are sent once per
    /// behaviour, and OnEnable and OnDisable are paired through the enabledSent set.
    /// </summary>
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly HashSet<Behaviour> awoken = new HashSet<Behaviour>();
        private static readonly HashSet<Behaviour> enabledSent = new HashSet<Behaviour>();
        private static readonly HashSet<Behaviour> started = new HashSet<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static bool loading;
        private static bool inFrame;

        private static readonly System.Diagnostics.Stopwatch realClock = new System.Diagnostics.Stopwatch();

        /// <summary>When set, frames are paced to the real clock, as Unity runs them, so that background work keeps up.</summary>
        public static bool RealTime { get; set; }

        internal static double Clock { get; private set; }

        /// <summary>Unloads the scene that is loaded (OnDisable, OnDestroy) and restarts the clock; components added until EndScene are woken together, as a loaded scene is.</summary>
        public static void BeginScene()
        {
            foreach (GameObject gameObject in objects.Where(o => o.transform.parent == null).ToList())
            {
                DestroyNow(gameObject);
            }

            objects.Clear();
            behaviours.Clear();
            awoken.Clear();
            enabledSent.Clear();
            started.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            GUI.Reset();
            Clock = 0d;
            realClock.Restart();
            loading = true;
        }

        public static void EndScene()
        {
            loading = false;
            foreach (Behaviour behaviour in Ordered(behaviours))
            {
                Wake(behaviour);
            }
        }

        private static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame();
            }
        }

        public static void RunSeconds(float seconds) => RunFrames(Math.Max(1, (int)Math.Round(seconds / FrameSeconds)));

        public static void RunFrame()
        {
            inFrame = true;
            Clock += FrameSeconds;
            if (RealTime && Clock > realClock.Elapsed.TotalSeconds)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Clock - realClock.Elapsed.TotalSeconds));
            }

            List<Behaviour> frame = Ordered(behaviours).ToList();
            foreach (Behaviour behaviour in frame.Where(b => b.isActiveAndEnabled && started.Add(b)))
            {
                SendMessage(behaviour, "Start");
            }

            Send(frame, "Update");
            StepCoroutines();
            Send(frame, "LateUpdate");
            UI.Graphic.RebuildDirty();
            GUI.BeginFrame();
            // OnGUI runs once per frame here, whereas Unity calls it several times per frame, once
            // for each GUI event such as layout and repaint.
            Send(frame, "OnGUI");
            GUI.EndFrame();
            inFrame = false;
            FlushDestroyed();
        }

        public static IEnumerable<GameObject> AllObjects() => objects.Where(o => !o.destroyed).ToList();

        public static GameObject Find(string name) => AllObjects().FirstOrDefault(o => o.name == name);

        internal static void SendMessage(object target, string method)
        {
            MethodInfo info = FindMessage(target.GetType(), method);
            if (info == null)
            {
                return;
            }

            try
            {
                info.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }

        internal static void Register(GameObject gameObject) => objects.Add(gameObject);

        internal static void ComponentAdded(Component component)
        {
            if (component is not Behaviour behaviour)
            {
                return;
            }

            behaviours.Add(behaviour);
            if (!loading)
            {
                Wake(behaviour);
            }
        }

        internal static void ActivationChanged(GameObject gameObject, bool wasActive)
        {
            bool nowActive = gameObject.activeInHierarchy;
            if (loading || wasActive == nowActive)
            {
                return;
            }

            List<Behaviour> affected = gameObject.GetComponentsInChildren<Behaviour>(true).Where(b => b.gameObject.activeInHierarchy == nowActive).ToList();
            foreach (Behaviour behaviour in Ordered(affected))
            {
                if (nowActive)
                {
                    Wake(behaviour);
                }
                else
                {
                    StopCoroutines(behaviour as MonoBehaviour);
                    if (enabledSent.Remove(behaviour))
                    {
                        SendMessage(behaviour, "OnDisable");
                    }
                }
            }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (loading || !awoken.Contains(behaviour))
            {
                return;
            }

            if (behaviour.isActiveAndEnabled && enabledSent.Add(behaviour))
            {
                SendMessage(behaviour, "OnEnable");
            }
            else if (!behaviour.enabled && enabledSent.Remove(behaviour))
            {
                SendMessage(behaviour, "OnDisable");
            }
        }

        internal static void Destroy(Object target)
        {
            // Outside RunFrame the object goes at once here, whereas Unity's Destroy always waits
            // until after the current frame's update loop.
            if (inFrame)
            {
                if (!pendingDestroy.Contains(target))
                {
                    pendingDestroy.Add(target);
                }

                return;
            }

            DestroyNow(target);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner };
            if (routine == null)
            {
                coroutine.finished = true;
                return coroutine;
            }

            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in coroutines.Where(c => c.owner == (object)owner))
            {
                coroutine.finished = true;
            }
        }

        internal static GameObject CloneHierarchy(GameObject source, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            bool wasLoading = loading;
            loading = true;
            GameObject clone = CloneNode(source, parent, map);
            foreach (Component component in map.Values.OfType<Component>())
            {
                RemapFields(component, map);
            }

            loading = wasLoading;
            if (!loading)
            {
                foreach (Behaviour behaviour in Ordered(clone.GetComponentsInChildren<Behaviour>(true)))
                {
                    Wake(behaviour);
                }
            }

            return clone;
        }

        private static GameObject CloneNode(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            bool rect = source.transform is RectTransform;
            GameObject clone = rect ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.tag = source.tag;
            clone.active = source.active;
            clone.transform.SetParent(parent, false);
            CopyFields(source.transform, clone.transform);
            foreach (Component component in source.components.Where(c => c != source.transform && !c.destroyed))
            {
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                CopyFields(component, copy);
                map[component] = copy;
                ComponentAdded(copy);
            }

            foreach (Transform child in source.transform.children.ToList())
            {
                CloneNode(child.gameObject, clone.transform, map);
            }

            return clone;
        }

        private static void CopyFields(Component source, Component target)
        {
            if (source is Transform sourceTransform)
            {
                Transform targetTransform = (Transform)target;
                targetTransform.localPosition = sourceTransform.localPosition;
                targetTransform.localRotation = sourceTransform.localRotation;
                targetTransform.localScale = sourceTransform.localScale;
            }

            CopySerializedFields(source, target, source is Transform ? typeof(Transform) : typeof(Component), 0);
        }

        // The fields declared below the stop type (all of them when it is null), except the [NonSerialized] ones.
        private static void CopySerializedFields(object source, object target, Type stop, int depth)
        {
            for (Type type = source.GetType(); type != null && type != stop; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsNotSerialized)
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source), depth));
                    }
                }
            }
        }

        // As Unity serializes a clone: lists, arrays and [Serializable] objects are copied by value (to its depth
        // limit of ten), references to Unity objects are kept, and runtime listeners are not copied.
        private static object CopyValue(object value, int depth)
        {
            Type type = value?.GetType();
            if (value is Events.UnityEventBase)
            {
                return Activator.CreateInstance(type);
            }

            if (depth > 10 || value == null || value is Object)
            {
                return value;
            }

            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyValue(copy.GetValue(i), depth + 1), i);
                }

                return copy;
            }

            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, depth + 1));
                }

                return copy;
            }

            if (value is Delegate || !type.IsClass || !type.IsSerializable || type.Assembly == typeof(object).Assembly)
            {
                return value;
            }

            object clone = MemberwiseCloneMethod.Invoke(value, null);
            CopySerializedFields(value, clone, null, depth + 1);
            return clone;
        }

        /// <summary>
        /// Only direct Object fields and Object arrays are pointed at the clones here, while
        /// Unity's Instantiate also remaps references held in lists and nested serializable objects
        /// inside the copied hierarchy.
        /// </summary>
        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value is Object reference && map.TryGetValue(reference, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                    else if (value is Object[] array)
                    {
                        for (int i = 0; i < array.Length; i++)
                        {
                            if (array[i] != null && map.TryGetValue(array[i], out Object element))
                            {
                                array[i] = element;
                            }
                        }
                    }
                }
            }
        }

        private static void Wake(Behaviour behaviour)
        {
            if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }

            if (awoken.Add(behaviour))
            {
                SendMessage(behaviour, "Awake");
            }

            if (behaviour.isActiveAndEnabled && enabledSent.Add(behaviour))
            {
                SendMessage(behaviour, "OnEnable");
            }
        }

        private static IEnumerable<Behaviour> Ordered(IEnumerable<Behaviour> source)
        {
            return source.Select((b, i) => (b, i)).OrderBy(p => ExecutionOrder(p.b.GetType())).ThenBy(p => p.i).Select(p => p.b);
        }

        private static int ExecutionOrder(Type type) => type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        private static void Send(List<Behaviour> frame, string method)
        {
            foreach (Behaviour behaviour in frame)
            {
                if (behaviour.isActiveAndEnabled && started.Contains(behaviour))
                {
                    SendMessage(behaviour, method);
                }
            }
        }

        private static MethodInfo FindMessage(Type type, string method)
        {
            if (messageCache.TryGetValue((type, method), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type current = type; current != null && found == null; current = current.BaseType)
            {
                found = current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == 0);
            }

            messageCache[(type, method)] = found;
            return found;
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (!coroutine.finished && IsReady(coroutine))
                {
                    Step(coroutine);
                }
            }

            coroutines.RemoveAll(c => c.finished);
        }

        private static bool IsReady(Coroutine coroutine)
        {
            switch (coroutine.waitingFor)
            {
                case AsyncOperation operation:
                    return operation.isDone;
                case Coroutine nested:
                    return nested.finished;
                default:
                    // Any other yielded value, null or a WaitForSeconds among them, resumes on the
                    // next frame here, whereas Unity holds a WaitForSeconds for its given time.
                    return true;
            }
        }

        private static void Step(Coroutine coroutine)
        {
            coroutine.waitingFor = null;
            while (!coroutine.finished && coroutine.stack.Count > 0)
            {
                if (coroutine.owner == null)
                {
                    coroutine.finished = true;
                    return;
                }

                IEnumerator top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    coroutine.finished = true;
                    return;
                }

                if (!moved)
                {
                    coroutine.stack.Pop();
                    continue;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        coroutine.stack.Push(nested);
                        continue;
                    default:
                        coroutine.waitingFor = top.Current;
                        return;
                }
            }

            coroutine.finished = true;
        }

        private static void FlushDestroyed()
        {
            List<Object> targets = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (Object target in targets)
            {
                DestroyNow(target);
            }
        }

        private static void DestroyNow(Object target)
        {
            if (target.destroyed)
            {
                return;
            }

            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList())
                {
                    DestroyNow(child.gameObject);
                }

                foreach (Component component in gameObject.components.ToList())
                {
                    DestroyNow(component);
                }

                gameObject.transform.SetParent(null, false);
                gameObject.destroyed = true;
                return;
            }

            if (target is Behaviour behaviour)
            {
                StopCoroutines(behaviour as MonoBehaviour);
                if (enabledSent.Remove(behaviour))
                {
                    SendMessage(behaviour, "OnDisable");
                }

                if (awoken.Contains(behaviour))
                {
                    SendMessage(behaviour, "OnDestroy");
                }

                behaviours.Remove(behaviour);
            }

            target.destroyed = true;
        }
    }

    public static class Time
    {
        public static float time => (float)Engine.Clock;
        public static double timeAsDouble => Engine.Clock;
        /// <summary>
        /// deltaTime and unscaledDeltaTime are fixed at 1/60 s here, unlike Unity, which measures
        /// the last frame; time and unscaledTime are also equal, as this stub has no timeScale.
        /// </summary>
        public static float deltaTime => Engine.FrameSeconds;
        public static float unscaledTime => (float)Engine.Clock;
        public static float unscaledDeltaTime => Engine.FrameSeconds;
    }

    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        Android = 11
    }

    public static class Application
    {
        private static string dataRoot = Path.Combine(Path.GetTempPath(), "SpatialMusicPlayer");

        /// <summary>
        /// Always true in this stub; Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Only stored here, so frames keep the fixed 1/60 s step, unlike Unity, which paces frames
        /// to this rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// These paths lie under DataRoot, a temp folder by default, and are created when read,
        /// unlike Unity, which gives fixed folders for each platform.
        /// </summary>
        public static string persistentDataPath => Folder("persistent");
        public static string temporaryCachePath => Folder("cache");
        public static string streamingAssetsPath => Folder("streaming");

        /// <summary>Stand-in only: the folder under which the data, cache and streaming-assets folders live.</summary>
        public static string DataRoot
        {
            get => dataRoot;
            set => dataRoot = value;
        }

        private static string Folder(string name)
        {
            string path = Path.Combine(dataRoot, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class Debug
    {
        public static readonly List<string> Messages = new List<string>();

        /// <summary>
        /// The context object is ignored here; Unity uses it to link the message to that object in
        /// the editor.
        /// </summary>
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        internal static void LogException(Exception exception) => Write("Exception", exception);

        private static void Write(string level, object message)
        {
            string line = level + ": " + message;
            Messages.Add(line);
            Console.Error.WriteLine(line);
        }
    }

    /// <summary>
    /// Values are kept as text in a tab-separated file and reach disk only through Save, whereas
    /// Unity also saves PlayerPrefs on its own when the application quits.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out string value) && int.TryParse(value, out int result) ? result : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString();

        public static void Save()
        {
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "\t" + p.Value));
        }

        /// <summary>Stand-in only: forget the loaded values so that the next read comes from the file, as a new start would.</summary>
        public static void Reload() => values = null;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                    {
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            string[] parts = line.Split('\t', 2);
                            if (parts.Length == 2)
                            {
                                values[parts[0]] = parts[1];
                            }
                        }
                    }
                }

                return values;
            }
        }
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }

    public sealed class Screen
    {
        public static ScreenOrientation orientation { get; set; }
        public static int sleepTimeout { get; set; }
        /// <summary>
        /// Fixed at 1920 by 1080 here, unlike Unity, which reports the current screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
            this.header = header;
        }

        public string header { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }

        public string tooltip { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }

        public float min { get; }
        public float max { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
            this.min = min;
        }

        public float min { get; }
    }
}
