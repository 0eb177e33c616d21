/*
 * Runs one text command at a time against the loaded scene and returns the lines it prints.
 * Execute splits a line into a command and an argument and hands the argument to a helper. Clicks
 * and value changes act on widgets directly, while drags, mouse moves and scrolls push input and
 * advance engine frames. The show commands walk the scene and describe widgets and components as
 * text. Log messages written while a command runs are appended after its output. The last-click
 * fields persist between calls, so repeated clicks on one object build up a click count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SpatialMusicPlayer
{
    /// <summary>Runs the commands of the player against the scene that is loaded.</summary>
    public class Player
    {
        /// <summary>
        /// The command is the first word and the argument is the trimmed rest, so "click Play
        /// Button" gives the command "click" and the argument "Play Button". A blank line or a line
        /// starting with # returns no output. Helpers return null when they succeed, and those
        /// nulls are filtered out at the end.
        /// </summary>
        public IEnumerable<string> Execute(string line)
        {
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#"))
            {
                return Array.Empty<string>();
            }

            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            // The log count is taken before the command runs, so only messages logged during this
            // command are reported.
            int messages = Debug.Messages.Count;
            List<string> output = new List<string>();
            switch (parts[0])
            {
                case "wait":
                    // Here the number is a duration in seconds, not a frame count, and no extra
                    // frame is run afterwards.
                    Engine.RunSeconds(ParseFloat(argument));
                    break;
                case "click":
                    output.Add(Click(argument));
                    // Click and set run one frame after acting; drag and mouse run their own
                    // frames inside their helpers.
                    Engine.RunFrame();
                    break;
                case "set":
                    output.Add(Set(argument));
                    Engine.RunFrame();
                    break;
                case "drag":
                    output.Add(Drag(argument));
                    break;
                case "mouse":
                    output.Add(Mouse(argument));
                    break;
                case "scroll":
                    // The scroll amount is held for exactly one frame and then cleared, so it does
                    // not carry into later frames.
                    UnityEngine.InputSystem.Mouse.current.SetState(false, false, false, Vector2.zero, ParseFloat(argument));
                    Engine.RunFrame();
                    UnityEngine.InputSystem.Mouse.current.SetState(false, false, false, Vector2.zero, 0f);
                    break;
                case "pick":
                    // "cancel" answers with null. On Android only the first path of a
                    // ';'-separated list is passed, so "a.wav;b.wav" gives "a.wav"; elsewhere the
                    // whole string is passed.
                    if (Application.platform == RuntimePlatform.Android)
                    {
                        AndroidDevice.AnswerPicker(argument == "cancel" ? null : argument.Split(';')[0]);
                    }
                    else
                    {
                        comdlg32_answer(argument == "cancel" ? null : argument);
                    }

                    break;
                case "permission":
                    // Any argument other than "deny" grants the permission, including an empty
                    // one.
                    AndroidDevice.AnswerPermission(argument != "deny");
                    break;
                case "show":
                    // With no argument the whole scene is listed; with a name, only that object
                    // and its children.
                    output.AddRange(argument.Length == 0 ? ShowAll() : ShowObject(argument));
                    break;
                default:
                    output.Add("unknown command " + parts[0]);
                    break;
            }

            output.AddRange(Debug.Messages.Skip(messages).Select(m => "log " + m));
            return output.Where(o => o != null);
        }

        public static GameObject Find(string name)
        {
            // An active object with the name is preferred, so an inactive duplicate does not
            // shadow it. Only when none is active does the lookup defer to Engine.Find.
            return Engine.AllObjects().FirstOrDefault(o => o.name == name && o.activeInHierarchy) ?? Engine.Find(name);
        }

        /// <summary>The comdlg32 stand-in's answer to the next Open or Save dialog (null cancels it).</summary>
        [System.Runtime.InteropServices.DllImport("comdlg32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern void comdlg32_answer(string paths);

        /// <summary>
        /// These fields hold double-click state for this Player instance across Click calls.
        /// </summary>
        private GameObject lastClicked;
        private float lastClickTime;
        private int clickCount;

        private string Click(string name)
        {
            GameObject target = Find(name);
            // A name with no matching object is passed to GUI.Click instead. It returns null, so
            // nothing is printed.
            if (target == null)
            {
                GUI.Click(name);
                return null;
            }

            if (!target.activeInHierarchy)
            {
                return name + " is not active";
            }

            IPointerClickHandler handler = target.GetComponent<IPointerClickHandler>();
            if (handler == null)
            {
                return name + " takes no clicks";
            }

            // This refuses the click when a CanvasGroup would keep the pointer from the target, as
            // RaycastBlocker decides.
            if (RaycastBlocker(target) is CanvasGroup blocker)
            {
                return name + " is not reached: " + blocker.name + " takes the pointer";
            }

            // As the EventSystem counts them: clicks on one object within 0.3 s make a double click.
            clickCount = target == lastClicked && Time.unscaledTime - lastClickTime < 0.3f ? clickCount + 1 : 1;
            // The 0.3 s window is measured from the previous click, not the first. For example,
            // clicks at 1.00, 1.20 and 1.45 give counts 1, 2 and 3, and a click at 2.00 resets the
            // count to 1.
            lastClicked = target;
            lastClickTime = Time.unscaledTime;
            // The event carries the target's centre as its position.
            handler.OnPointerClick(new PointerEventData { clickCount = clickCount, position = Center(target) });
            return null;
        }

        private static Vector2 Center(GameObject target) => Point(target, 0.5f, 0.5f);

        // As the EventSystem's raycast: a widget in a group that does not block raycasts is not hit, and an active
        // group drawn above it (later in its canvas) that blocks raycasts over its centre takes the pointer.
        private static CanvasGroup RaycastBlocker(GameObject target)
        {
            // The list is taken as draw order: a transform at a later index counts as drawn above
            // the target.
            Transform[] drawOrder = target.transform.root.GetComponentsInChildren<Transform>();
            int targetOrder = Array.IndexOf(drawOrder, target.transform);
            Vector2 point = Center(target);
            // Disabled groups are ignored entirely, including the target's own.
            foreach (CanvasGroup group in target.transform.root.GetComponentsInChildren<CanvasGroup>().Where(g => g.enabled))
            {
                bool own = target.transform.IsChildOf(group.transform);
                // Ancestors and descendants of the target are never counted as drawn above it.
                bool above = !own && !group.transform.IsChildOf(target.transform) && Array.IndexOf(drawOrder, group.transform) > targetOrder;
                Vector2 min = Point(group.gameObject, 0f, 0f);
                Vector2 max = Point(group.gameObject, 1f, 1f);
                // Edges count as covered, and only the target's centre is tested, not its whole
                // rect.
                bool covers = point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y;
                // The first matching group in hierarchy order is returned. An own group blocks
                // only when blocksRaycasts is false; another group blocks only when it is above,
                // covers the centre and has blocksRaycasts true.
                if (own ? !group.blocksRaycasts : above && covers && group.blocksRaycasts)
                {
                    return group;
                }
            }

            return null;
        }

        /// <summary>
        /// This maps fractions of the rect to world space: (0,0) is corner 0 and (1,1) is corner 2,
        /// and values outside 0..1 are not clamped. For corners (100,50) and (260,80), the point
        /// (0.5,0.5) gives (180,65). An object without a RectTransform gives (0,0).
        /// </summary>
        private static Vector2 Point(GameObject target, float x, float y)
        {
            if (target.transform is not RectTransform rect)
            {
                return Vector2.zero;
            }

            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 size = new Vector2(corners[2].x - corners[0].x, corners[2].y - corners[0].y);
            return new Vector2(corners[0].x + size.x * x, corners[0].y + size.y * y);
        }

        private static string Drag(string argument)
        {
            string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The argument needs exactly five tokens: a name followed by two fractional points
            // relative to the target's rect. With any other count the usage text is returned, and
            // a name that is missing or inactive gives "is not active".
            GameObject target = parts.Length == 5 ? Find(parts[0]) : null;
            if (target == null || !target.activeInHierarchy)
            {
                return parts.Length == 5 ? parts[0] + " is not active" : "drag NAME X0 Y0 X1 Y1";
            }

            Vector2 start = Point(target, ParseFloat(parts[1]), ParseFloat(parts[2]));
            Vector2 end = Point(target, ParseFloat(parts[3]), ParseFloat(parts[4]));
            var eventData = new PointerEventData { position = start, pressPosition = start, clickCount = 1 };
            // This is raised for the whole gesture and lowered after the end events.
            EventSystem.current.PointerOverUI = true;
            // Each handler is optional. The order is down, begin drag, drags, up, end drag, and
            // one event object is reused so position and delta follow the motion.
            target.GetComponent<IPointerDownHandler>()?.OnPointerDown(eventData);
            target.GetComponent<IBeginDragHandler>()?.OnBeginDrag(eventData);
            // The drag takes twelve frames, and the last step lands exactly on the end point. From
            // (0,0) to (120,0), each delta is (10,0).
            const int steps = 12;
            for (int step = 1; step <= steps; step++)
            {
                Vector2 next = Vector2.LerpUnclamped(start, end, (float)step / steps);
                eventData.delta = next - eventData.position;
                eventData.position = next;
                target.GetComponent<IDragHandler>()?.OnDrag(eventData);
                Engine.RunFrame();
            }

            target.GetComponent<IPointerUpHandler>()?.OnPointerUp(eventData);
            target.GetComponent<IEndDragHandler>()?.OnEndDrag(eventData);
            EventSystem.current.PointerOverUI = false;
            return null;
        }

        private static string Mouse(string argument)
        {
            string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The first word chooses a button; any other word, such as "none", presses nothing.
            // The two numbers are passed as the vector for one frame and then reset to zero.
            if (parts.Length != 3)
            {
                return "mouse left|right|middle|none DX DY";
            }

            var mouse = UnityEngine.InputSystem.Mouse.current;
            mouse.SetState(parts[0] == "left", parts[0] == "right", parts[0] == "middle", new Vector2(ParseFloat(parts[1]), ParseFloat(parts[2])), 0f);
            Engine.RunFrame();
            mouse.SetState(false, false, false, Vector2.zero, 0f);
            return null;
        }

        private static string Set(string argument)
        {
            // Only the first space splits, so a value may contain spaces, as input field text can.
            // A lone name or an empty argument falls into "no object".
            string[] parts = argument.Split(' ', 2);
            GameObject target = parts.Length == 2 ? Find(parts[0]) : null;
            if (target == null)
            {
                return "no object " + parts[0];
            }

            string value = parts[1];
            // A non-interactable Selectable is refused before any value is written. After that,
            // the first matching kind wins, in the order slider, toggle, dropdown, input field.
            if (target.GetComponent<Selectable>() is Selectable selectable && !selectable.IsInteractable())
            {
                return parts[0] + " is not interactable";
            }

            if (target.GetComponent<Slider>() is Slider slider)
            {
                // The value is assigned through the property, not SetValueWithoutNotify as
                // SceneKit does; in Unity this notifies onValueChanged listeners. A value that is
                // not a number throws FormatException out of Execute.
                slider.value = ParseFloat(value);
            }
            else if (target.GetComponent<Toggle>() is Toggle toggle)
            {
                // Only "1", "true" in any case, or "on" switch the toggle on; every other value
                // switches it off.
                toggle.isOn = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "on";
            }
            else if (target.GetComponent<Dropdown>() is Dropdown dropdown)
            {
                // The value is parsed as a float and truncated toward zero, so "2.7" selects index
                // 2.
                dropdown.value = (int)ParseFloat(value);
            }
            else if (target.GetComponent<InputField>() is InputField input)
            {
                input.text = value;
            }
            else
            {
                return parts[0] + " holds no value";
            }

            return null;
        }

        private static IEnumerable<string> ShowAll()
        {
            // The iterator is lazy, but Execute enumerates it at once, before it collects log
            // lines. The current time comes first, then described active objects, then appliers,
            // then GUI items with line breaks flattened.
            yield return "time " + Time.time.ToString("0.00", CultureInfo.InvariantCulture);
            foreach (GameObject gameObject in Engine.AllObjects().Where(o => o.activeInHierarchy))
            {
                string state = Describe(gameObject);
                if (state != null)
                {
                    yield return gameObject.name + ": " + state;
                }
            }

            // Exclude leaves out appliers on inactive objects.
            foreach (SpatialBehaviorEngine.SpatialBehaviorApplier applier in Object.FindObjectsByType<SpatialBehaviorEngine.SpatialBehaviorApplier>(FindObjectsInactive.Exclude))
            {
                yield return applier.name + " at " + applier.transform.position;
            }

            foreach (string item in GUI.Items)
            {
                yield return "gui " + item.Replace("\n", " | ");
            }
        }

        private static IEnumerable<string> ShowObject(string name)
        {
            GameObject target = Find(name);
            if (target == null)
            {
                yield return "no object " + name;
                yield break;
            }

            yield return name + " active=" + target.activeInHierarchy + " position=" + target.transform.position + " scale=" + target.transform.localScale;
            // Plain Text without a Selectable on the same object is printed verbatim, flattened;
            // otherwise the widget description is used.
            string state = target.GetComponent<Text>() is Text text && target.GetComponent<Selectable>() == null ? text.text.Replace("\n", " | ") : Describe(target);
            if (state != null)
            {
                yield return "  " + state;
            }

            // The query is filtered back to the target, so only its own components are described.
            foreach (Component component in target.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == target))
            {
                string detail = DescribeComponent(component);
                if (detail != null)
                {
                    yield return "  " + detail;
                }
            }

            // With false, only active descendants are listed, at any depth, each under its own
            // name.
            foreach (Transform child in target.GetComponentsInChildren<Transform>(false).Where(t => t.gameObject != target))
            {
                string detail = Describe(child.gameObject);
                if (detail != null)
                {
                    yield return "  " + child.name + ": " + detail;
                }
            }
        }

        /// <summary>
        /// The first matching kind wins, in the order dropdown, slider, toggle, input, button,
        /// text. Other objects give null and are skipped. A dropdown value past its options shows
        /// an empty caption.
        /// </summary>
        private static string Describe(GameObject gameObject)
        {
            if (gameObject.GetComponent<Dropdown>() is Dropdown dropdown)
            {
                return "[dropdown " + dropdown.value + "] " + (dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : string.Empty) + " (" + dropdown.options.Count + " options)";
            }

            if (gameObject.GetComponent<Slider>() is Slider slider)
            {
                // "0.###" drops trailing zeros, so 0.25 prints as "0.25" and 1 as "1" (for example
                // "[slider] 0.5 in 0..1").
                return "[slider] " + slider.value.ToString("0.###", CultureInfo.InvariantCulture) + " in " + slider.minValue.ToString(CultureInfo.InvariantCulture) + ".." + slider.maxValue.ToString(CultureInfo.InvariantCulture);
            }

            if (gameObject.GetComponent<Toggle>() is Toggle toggle)
            {
                return "[toggle] " + (toggle.isOn ? "on" : "off");
            }

            if (gameObject.GetComponent<InputField>() is InputField input)
            {
                return "[input] " + input.text;
            }

            if (gameObject.GetComponent<Button>() is Button button)
            {
                // The label is the first Text found on the button or its children, as
                // SceneKit.Button creates it.
                Text label = gameObject.GetComponentInChildren<Text>();
                return "[button] " + (label != null ? label.text : string.Empty) + (button.interactable ? string.Empty : " (disabled)");
            }

            // Text under a Selectable is skipped because it is already shown as that widget's
            // label. Disabled or empty Text is skipped too.
            if (gameObject.GetComponent<Text>() is Text text && text.enabled && !string.IsNullOrEmpty(text.text) && text.transform.parent?.GetComponent<Selectable>() == null)
            {
                return text.text.Replace("\n", " | ");
            }

            return null;
        }

        private static string DescribeComponent(Component component)
        {
            // Order matters: Renderer is checked before Graphic, and Text is excluded from Graphic
            // because Describe already shows it.
            switch (component)
            {
                case AudioSource source:
                    return "AudioSource clip=" + (source.clip != null ? source.clip.name : "none") + " playing=" + source.isPlaying + " time=" + source.time.ToString("0.00", CultureInfo.InvariantCulture) + " volume=" + source.volume.ToString("0.00", CultureInfo.InvariantCulture) + " mute=" + source.mute;
                case SpatialBehaviorEngine.SpatialMusic.RuleBasedSpatialMusicPlayer rules:
                    return "RuleBasedSpatialMusicPlayer playing=" + rules.isPlaying + " paused=" + rules.isPaused + " time=" + rules.currentTime.ToString("0.00", CultureInfo.InvariantCulture) + " section=" + rules.currentSection;
                case Light light:
                    return "Light intensity=" + light.intensity.ToString("0.00", CultureInfo.InvariantCulture) + " color=" + light.color;
                case Renderer renderer:
                    return component.GetType().Name + " enabled=" + renderer.enabled;
                case TextMesh mesh:
                    return "TextMesh " + mesh.text;
                case Graphic graphic when graphic is not Text:
                    return graphic.GetType().Name + " vertices=" + graphic.Mesh.currentVertCount;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The invariant culture always reads "0.5" with a decimal point; invalid text throws
        /// FormatException.
        /// </summary>
        public static float ParseFloat(string value) => float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
