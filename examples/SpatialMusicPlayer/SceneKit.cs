/*
 * Builds scene objects and UI widgets in code. Each widget sits on a RectTransform panel of 160x30
 * unless another size is given. Composite widgets add child Text objects named after the widget
 * with " Label", " Caption" or " Text", which Player's describe methods read back. Canvas ensures
 * that an EventSystem exists, and Tone generates a pulsing sine clip.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpatialMusicPlayer
{
    /// <summary>Creates the GameObjects and widgets of a scene, named after the fields they fill.</summary>
    public static class SceneKit
    {
        /// <summary>The font that a scene's Text holds unless another is chosen: Unity's built-in one.</summary>
        private static readonly Font BuiltinFont = new Font { name = "LegacyRuntime" };

        public static GameObject Object(string name, Vector3 position, Transform parent = null)
        {
            GameObject gameObject = new GameObject(name);
            // The object is parented first and then given a world position, so the position is in
            // world space whatever the parent.
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.position = position;
            return gameObject;
        }

        public static T Add<T>(string name, Vector3 position, Transform parent = null) where T : Component
        {
            return Object(name, position, parent).AddComponent<T>();
        }

        public static RectTransform Canvas(string name = "Canvas")
        {
            GameObject canvas = new GameObject(name, typeof(RectTransform), typeof(Canvas));
            RectTransform rect = (RectTransform)canvas.transform;
            // The canvas is sized to the screen and centred at half its width and height. Only the
            // first canvas creates an EventSystem; later ones reuse the current one.
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            if (EventSystem.current == null)
            {
                EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            }

            return rect;
        }

        public static RectTransform Panel(string name, Transform parent, Vector2 size, Vector2 position = default)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)panel.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        public static T Widget<T>(string name, Transform parent, Vector2 size = default) where T : Component
        {
            // A default or zero size gives 160x30.
            RectTransform rect = Panel(name, parent, size == default ? new Vector2(160f, 30f) : size);
            return rect.gameObject.AddComponent<T>();
        }

        public static Text Text(string name, Transform parent, string value = "")
        {
            Text text = Widget<Text>(name, parent);
            text.text = value;
            text.font = BuiltinFont;
            return text;
        }

        public static Button Button(string name, Transform parent, string label = null)
        {
            Button button = Widget<Button>(name, parent);
            // An Image is added as the target graphic, and the label defaults to the button's
            // name.
            button.targetGraphic = button.gameObject.AddComponent<Image>();
            Text(name + " Label", button.transform, label ?? name);
            return button;
        }

        public static Button Button(string name, Transform parent, Action onClick)
        {
            Button button = Button(name, parent);
            // The listener wraps the Action so that it fits the button's click event.
            button.onClick.AddListener(() => onClick());
            return button;
        }

        public static Slider Slider(string name, Transform parent, float min = 0f, float max = 1f, float value = 0f)
        {
            Slider slider = Widget<Slider>(name, parent);
            slider.minValue = min;
            slider.maxValue = max;
            // SetValueWithoutNotify sets the start value without calling change listeners;
            // SetIsOnWithoutNotify does the same for Toggle.
            slider.SetValueWithoutNotify(value);
            return slider;
        }

        public static Toggle Toggle(string name, Transform parent, bool isOn = true)
        {
            Toggle toggle = Widget<Toggle>(name, parent);
            toggle.SetIsOnWithoutNotify(isOn);
            Text(name + " Label", toggle.transform, name);
            return toggle;
        }

        public static Dropdown Dropdown(string name, Transform parent, params string[] options)
        {
            Dropdown dropdown = Widget<Dropdown>(name, parent);
            dropdown.captionText = Text(name + " Caption", dropdown.transform);
            // The options are copied into a new list in the order given.
            dropdown.AddOptions(new System.Collections.Generic.List<string>(options));
            return dropdown;
        }

        public static InputField Input(string name, Transform parent)
        {
            InputField input = Widget<InputField>(name, parent);
            input.textComponent = Text(name + " Text", input.transform);
            return input;
        }

        /// <summary>A generated clip: a tone with a pulse on every beat, as a stand-in for recorded audio.</summary>
        public static AudioClip Tone(string name, float seconds, float frequency, int sampleRate = 44100)
        {
            // The sample count is truncated, so 2 s at 44100 Hz gives 88200 mono samples.
            int samples = (int)(seconds * sampleRate);
            AudioClip clip = AudioClip.Create(name, samples, 1, sampleRate, false);
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / sampleRate;
                // The beat phase runs from 0 to 1 twice a second.
                float beat = Mathf.Repeat(t * 2f, 1f);
                // The envelope starts each beat at 1.0 and decays toward 0.6, so the peak
                // amplitude is 0.4.
                data[i] = 0.4f * Mathf.Sin(2f * Mathf.PI * frequency * t) * (0.6f + 0.4f * Mathf.Exp(-beat * 8f));
            }

            clip.SetData(data, 0);
            return clip;
        }
    }
}
