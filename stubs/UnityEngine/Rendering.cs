// Stand-in for Unity: cameras, lights, renderers, materials, fonts, canvases and text assets as state holders
// (nothing is drawn), IMGUI boxes and buttons recorded for the player, and Gizmos as no-ops.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        private readonly List<Vector3> positions = new List<Vector3>();

        internal int positionCount
        {
            get => positions.Count;
            set
            {
                while (positions.Count < value)
                {
                    positions.Add(Vector3.zero);
                }

                positions.RemoveRange(value, positions.Count - value);
            }
        }

        /// <summary>
        /// An index past the end grows the list to fit, unlike Unity, which reports an error and
        /// leaves the positions unchanged.
        /// </summary>
        public void SetPosition(int index, Vector3 position)
        {
            if (index >= positions.Count)
            {
                positionCount = index + 1;
            }

            positions[index] = position;
        }

    }

    public sealed class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colours are kept, unlike Unity's MaterialPropertyBlock, which also holds floats,
        /// vectors, matrices and textures.
        /// </summary>
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            foreach (KeyValuePair<string, Color> pair in other.colors)
            {
                colors[pair.Key] = pair.Value;
            }
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
    }

    public sealed class Font : Object
    {
        /// <summary>The font families of this machine, as fontconfig lists them; none where it has no fontconfig.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            try
            {
                using (Process fcList = Process.Start(new ProcessStartInfo("fc-list", ": family") { RedirectStandardOutput = true, UseShellExecute = false }))
                {
                    string families = fcList.StandardOutput.ReadToEnd();
                    fcList.WaitForExit();
                    return families.Split('\n', ',').Select(f => f.Trim()).Where(f => f.Length > 0).Distinct().ToArray();
                }
            }
            catch (Win32Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// size is ignored and no system font is looked up; the result only carries the name.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public sealed class Canvas : Behaviour
    {
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text ?? string.Empty;
        }

        public string text { get; }
    }

    public class GUI
    {
        private static readonly List<string> shownItems = new List<string>();
        private static List<string> building = new List<string>();
        private static string pendingClick;
        private static string clickThisFrame;

        /// <summary>Stand-in only: the boxes and buttons drawn in the last OnGUI pass.</summary>
        public static IReadOnlyList<string> Items => shownItems;

        /// <summary>Stand-in only: GUI.Button with this label returns true in the next OnGUI pass.</summary>
        public static void Click(string label) => pendingClick = label;

        public static void Box(Rect position, string text) => building.Add("[box] " + text);

        /// <summary>
        /// The rectangle is ignored: true comes only from a label queued with Click, for the first
        /// button with that exact label in the pass, where Unity returns true on a mouse click
        /// inside the rectangle.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            building.Add("[button] " + text);
            if (clickThisFrame == text)
            {
                clickThisFrame = null;
                return true;
            }

            return false;
        }

        internal static void Reset()
        {
            shownItems.Clear();
            building.Clear();
            pendingClick = null;
            clickThisFrame = null;
        }

        internal static void BeginFrame()
        {
            building = new List<string>();
            clickThisFrame = pendingClick;
            pendingClick = null;
        }

        internal static void EndFrame()
        {
            shownItems.Clear();
            shownItems.AddRange(building);
            clickThisFrame = null;
        }
    }

    public sealed class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
