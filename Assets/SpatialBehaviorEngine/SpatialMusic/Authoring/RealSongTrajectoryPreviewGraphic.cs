/*
 * Draws a small 2D preview of a motion curve inside a UI rect, and provides a button toggle that
 * enlarges a panel to fill its parent. The preview stores a mode, an intensity, a runtime phase
 * and optional custom path data; each setter marks the vertices dirty, and the next rebuild in
 * OnPopulateMesh draws faint axes, samples the curve over one turn of phase and adds a dot at the
 * runtime phase. Curve points come from the static EvaluateModePath3D, are flattened by a fixed
 * oblique projection and mapped into the rect. The toggle saves the panel's RectTransform layout
 * on entering full screen and writes it back on leaving.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Small Canvas Graphic that draws the parametric motion curve of a component
    /// together with a dot at the current runtime phase.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class RealSongTrajectoryPreviewGraphic : MaskableGraphic
    {
        RealSongComponentMotionMode motionMode;
        float localIntensity = 1.0f;
        float runtimePhase;
        RealSongCustomTrajectoryData customTrajectory;
        /// <summary>
        /// The curve is drawn as 40 straight segments, so the path is evaluated 41 times per
        /// rebuild plus once for the dot.
        /// </summary>
        const int SegmentCount = 40;

        public RealSongComponentMotionMode MotionMode { get { return motionMode; } }
        public float LocalIntensity { get { return localIntensity; } }

        public void SetPreview(RealSongComponentMotionMode mode, float intensity)
        {
            motionMode = mode;
            // Clamped to 0–4 because OnPopulateMesh maps exactly this range onto the drawing
            // scale.
            localIntensity = Mathf.Clamp(intensity, 0.0f, 4.0f);
            SetVerticesDirty();
        }

        public void SetRuntimePhase(float phase)
        {
            // Wraps into [0, 2π): a phase of 7 becomes about 0.717.
            runtimePhase = Mathf.Repeat(phase, Mathf.PI * 2.0f);
            SetVerticesDirty();
        }

        public void SetCustomPath(RealSongCustomTrajectoryData data)
        {
            customTrajectory = data;
            SetVerticesDirty();
        }

        protected override void Awake()
        {
            base.Awake();
            // The preview takes no raycasts, so clicks pass through to UI beneath it.
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            Rect rect = GetPixelAdjustedRect();
            // Too small to draw: the mesh stays empty after Clear.
            if (rect.width <= 1.0f || rect.height <= 1.0f)
                return;

            Vector2 center = rect.center;
            // Axes use the graphic's colour at 16 percent of its alpha so the curve stands out
            // against them.
            Color axisColor = new Color(color.r, color.g, color.b, 0.16f * color.a);
            AddSegment(vertexHelper, new Vector2(rect.xMin + 3.0f, center.y), new Vector2(rect.xMax - 3.0f, center.y), 1.0f, axisColor);
            AddSegment(vertexHelper, new Vector2(center.x, rect.yMin + 3.0f), new Vector2(center.x, rect.yMax - 3.0f), 1.0f, axisColor);

            // The third axis slants from upper left to lower right, the same direction
            // ProjectToPreview gives positive z.
            Vector2 isoX = new Vector2(rect.width * 0.34f, -rect.height * 0.24f);
            AddSegment(vertexHelper, center - isoX, center + isoX, 1.0f, axisColor);

            // Intensity 0 draws at 12 percent size, 1 at 0.12 + 0.88 × 0.25 = 0.34, and 4 at full
            // size.
            float scale = Mathf.Lerp(0.12f, 1.0f, localIntensity / 4.0f);
            Vector2 previous = ToRectPoint(EvaluatePath(0.0f), rect, scale);
            for (int index = 1; index <= SegmentCount; index++)
            {
                // Phases run from 0 to 2π inclusive, so index 10 samples π/2 and the last sample
                // is phase 2π; for modes whose terms all use whole multiples of phase this closes
                // the loop.
                float phase = (index / (float)SegmentCount) * Mathf.PI * 2.0f;
                Vector2 next = ToRectPoint(EvaluatePath(phase), rect, scale);
                AddSegment(vertexHelper, previous, next, 1.8f, new Color(color.r, color.g, color.b, 0.82f * color.a));
                previous = next;
            }

            // The dot uses the same scale and mapping as the curve, and its wrapped phase lies
            // within the sampled range, so it sits on the drawn path.
            Vector2 dot = ToRectPoint(EvaluatePath(runtimePhase), rect, scale);
            AddDisc(vertexHelper, dot, 3.2f, color);
        }

        Vector2 EvaluatePath(float phase)
        {
            return EvaluateModePath(motionMode, phase, customTrajectory);
        }


        /// <summary>
        /// Public and static so other code can sample a mode's 2D preview path without an instance.
        /// </summary>
        public static Vector2 EvaluateModePath(RealSongComponentMotionMode mode, float phase, RealSongCustomTrajectoryData custom = null)
        {
            return ProjectToPreview(EvaluateModePath3D(mode, phase, custom));
        }

        public static Vector3 EvaluateModePath3D(RealSongComponentMotionMode mode, float phase, RealSongCustomTrajectoryData custom = null)
        {
            // Each case maps a phase in radians to a point; the built-in formulas keep every
            // coordinate within −1 to 1, and Still or any unlisted mode sits at the origin.
            switch (mode)
            {
                case RealSongComponentMotionMode.Still:
                    return Vector3.zero;
                case RealSongComponentMotionMode.Policy:
                    // The y and z terms use 0.83 × phase, so they are not back at their starting
                    // values when phase reaches 2π.
                    return new Vector3(0.48f * Mathf.Sin(phase), 0.18f * Mathf.Cos(phase * 0.83f), 0.34f * Mathf.Cos(phase * 0.83f));
                case RealSongComponentMotionMode.HarmonicAxis:
                    // A single scalar scales a fixed direction, so the point slides back and forth
                    // along one straight line through the origin.
                    float axis = Harmonic(phase);
                    return new Vector3(axis * 0.72f, axis * 0.20f, axis * 0.34f);
                case RealSongComponentMotionMode.HarmonicLeftRight:
                    return new Vector3(Harmonic(phase), 0.0f, 0.0f);
                case RealSongComponentMotionMode.HarmonicFrontBack:
                    return new Vector3(0.0f, 0.0f, Harmonic(phase));
                case RealSongComponentMotionMode.Lissajous:
                    return new Vector3(0.58f * Mathf.Sin(phase) + 0.18f * Mathf.Cos(phase * 2.31f + 0.4f),
                        0.24f * Mathf.Cos(phase * 0.73f + 0.8f), 0.38f * Mathf.Sin(phase * 1.37f + 1.2f));
                case RealSongComponentMotionMode.OrbitLayers:
                    return new Vector3(0.61f * Mathf.Cos(phase) + 0.17f * Mathf.Sin(phase * 2.17f),
                        0.18f * Mathf.Sin(phase * 1.13f + 0.7f), 0.36f * Mathf.Sin(phase * 0.61f) + 0.16f * Mathf.Cos(phase * 1.71f));
                case RealSongComponentMotionMode.FigureEightLayers:
                    return new Vector3(0.62f * Mathf.Sin(phase) + 0.13f * Mathf.Cos(phase * 2.70f),
                        0.16f * Mathf.Cos(phase * 1.41f), 0.34f * Mathf.Sin(phase * 2.00f) + 0.12f * Mathf.Cos(phase * 0.81f));
                case RealSongComponentMotionMode.GlowStick:
                    {
                        // Swing arc around a fixed bottom point.
                        float rawAngle = (0.78f * Mathf.Sin(phase) + 0.18f * Mathf.Sin(phase * 3.0f) + 0.04f * Mathf.Cos(phase * 5.0f + 0.35f));
                        // The three weights sum to 1, so rawAngle stays within ±1 and the swing
                        // within ±68 degrees.
                        float angle = rawAngle * 68.0f * Mathf.Deg2Rad;
                        // A point on a circle of radius 0.82 around (0, −0.62): angle 0 gives the
                        // top (0, 0.2), and ±68 degrees drops to about (±0.76, −0.31).
                        return new Vector3(0.82f * Mathf.Sin(angle), -0.62f + 0.82f * Mathf.Cos(angle), 0.0f);
                    }
                case RealSongComponentMotionMode.Custom:
                    if (custom == null) return Vector3.zero;
                    custom.EnsureDefaults();
                    // Phase over 2π gives the 0–1 fraction the sampler takes; subtracting 0.5 and
                    // doubling maps 0–1 coordinates to −1–1, so 0.75 becomes 0.5.
                    return (RealSongCustomTrajectorySampler.SampleClosed(custom.pathPoints3D, phase / (Mathf.PI * 2.0f)) - Vector3.one * 0.5f) * 2.0f;
                case RealSongComponentMotionMode.OrbitHorizontalXZ:
                    // A flat circle of radius 0.72 in the horizontal plane.
                    return new Vector3(0.72f * Mathf.Cos(phase), 0.0f, 0.72f * Mathf.Sin(phase));
                case RealSongComponentMotionMode.Corkscrew3D:
                    // The same kind of circle, with y rising and falling twice per turn.
                    return new Vector3(0.64f * Mathf.Cos(phase), 0.34f * Mathf.Sin(phase * 2.0f + 0.25f), 0.64f * Mathf.Sin(phase));
                case RealSongComponentMotionMode.SphericalLissajous3D:
                    return new Vector3(0.58f * Mathf.Sin(phase + 0.2f), 0.48f * Mathf.Sin(phase * 2.0f + 1.05f), 0.58f * Mathf.Cos(phase * 3.0f + 0.35f));
                case RealSongComponentMotionMode.TrefoilKnot3D:
                    // Dividing by 3 keeps each coordinate within ±1, since the sine and cosine
                    // weights add up to 3.
                    return new Vector3((Mathf.Sin(phase) + 2.0f * Mathf.Sin(phase * 2.0f)) / 3.0f, -Mathf.Sin(phase * 3.0f) / 3.0f, (Mathf.Cos(phase) - 2.0f * Mathf.Cos(phase * 2.0f)) / 3.0f);
                default:
                    return Vector3.zero;
            }
        }


        static Vector2 ProjectToPreview(Vector3 point)
        {
            // Fixed oblique view: x mostly across, y mostly up, and depth z leaning right and
            // down, so (0, 0, 1) lands at (0.42, −0.30).
            return new Vector2(point.x * 0.78f + point.z * 0.42f, point.y * 0.82f - point.z * 0.30f);
        }

        static float Harmonic(float phase)
        {
            // The weights 0.72, 0.20 and 0.08 sum to 1, bounding the result to ±1; at phase 0 it
            // is about 0.2 × cos 0.63 + 0.08 × sin 1.11 ≈ 0.23.
            return 0.72f * Mathf.Sin(phase) + 0.20f * Mathf.Cos(phase * 1.67f + 0.63f) + 0.08f * Mathf.Sin(phase * 2.43f + 1.11f);
        }

        static Vector2 ToRectPoint(Vector2 normalized, Rect rect, float scale)
        {
            // Using 46 and 43 percent of the rect leaves a margin; in a 200 × 100 rect at scale 1,
            // the point (1, 1) lands 92 right and 43 up from the centre.
            float halfWidth = Mathf.Max(1.0f, rect.width * 0.46f);
            float halfHeight = Mathf.Max(1.0f, rect.height * 0.43f);
            return rect.center + new Vector2(normalized.x * halfWidth, normalized.y * halfHeight) * scale;
        }

        static void AddSegment(VertexHelper helper, Vector2 start, Vector2 end, float width, Color segmentColor)
        {
            var direction = end - start;
            // A near-zero segment has no usable direction to build a normal from, so it is drawn
            // as a small disc instead.
            if (direction.sqrMagnitude < 0.0001f)
            {
                AddDisc(helper, start, width * 0.75f, segmentColor);
                return;
            }
            // Perpendicular to the segment, reaching half the width to each side.
            var normal = new Vector2(-direction.y, direction.x).normalized * width * 0.5f;
            // VertexHelper accumulates vertices across calls, so triangle indices start from the
            // current count.
            int index = helper.currentVertCount;
            helper.AddVert(start - normal, segmentColor, Vector2.zero);
            helper.AddVert(start + normal, segmentColor, Vector2.zero);
            helper.AddVert(end + normal, segmentColor, Vector2.zero);
            helper.AddVert(end - normal, segmentColor, Vector2.zero);
            helper.AddTriangle(index, index + 1, index + 2);
            // Two triangles cover the quad start−, start+, end+, end−.
            helper.AddTriangle(index, index + 2, index + 3);
        }

        static void AddDisc(VertexHelper helper, Vector2 center, float radius, Color discColor)
        {
            int centerIndex = helper.currentVertCount;
            helper.AddVert(center, discColor, Vector2.zero);
            const int steps = 8;
            // Nine rim vertices: the last repeats the first angle so the eighth triangle closes
            // the fan without wrapping indices.
            for (int index = 0; index <= steps; index++)
            {
                float angle = (index / (float)steps) * Mathf.PI * 2.0f;
                helper.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, discColor, Vector2.zero);
            }
            for (int index = 0; index < steps; index++)
                helper.AddTriangle(centerIndex, centerIndex + index + 1, centerIndex + index + 2);
        }
    }


    /// <summary>
    /// Keeps one listener on its button that switches the target panel between its own layout and a
    /// stretched layout that fills the parent minus a margin.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RuntimePanelFullscreenToggle : MonoBehaviour
    {
        public RectTransform targetPanel;
        public Button triggerButton;
        public Text buttonText;
        public Vector2 fullscreenMargin = new Vector2(24.0f, 24.0f);

        public bool IsFullscreen { get; private set; }

        /// <summary>
        /// Layout saved on each entry to full screen and written back on exit.
        /// </summary>
        Vector2 savedAnchorMin;
        Vector2 savedAnchorMax;
        Vector2 savedPivot;
        Vector2 savedAnchoredPosition;
        Vector2 savedSizeDelta;
        Vector3 savedScale;

        void Awake()
        {
            Initialize();
        }

        void OnEnable()
        {
            // Runs again whenever the component is re-enabled, filling in references that are
            // still unset.
            Initialize();
        }

        void OnDestroy()
        {
            if (triggerButton != null)
                triggerButton.onClick.RemoveListener(ToggleFullscreen);
        }

        public void Initialize()
        {
            if (triggerButton == null)
                triggerButton = GetComponent<Button>();
            if (buttonText == null && triggerButton != null)
                buttonText = triggerButton.GetComponentInChildren<Text>(true);
            if (triggerButton != null)
            {
                // Awake and OnEnable both call Initialize on first activation; removing before
                // adding keeps a single ToggleFullscreen listener.
                triggerButton.onClick.RemoveListener(ToggleFullscreen);
                triggerButton.onClick.AddListener(ToggleFullscreen);
            }
            UpdateButtonLabel();
        }

        public void ToggleFullscreen()
        {
            // Without a target panel the toggle does nothing and the state stays as it was.
            if (targetPanel == null)
                return;
            if (IsFullscreen)
                RestoreLayout();
            else
                EnterFullscreen();
        }

        void EnterFullscreen()
        {
            savedAnchorMin = targetPanel.anchorMin;
            savedAnchorMax = targetPanel.anchorMax;
            savedPivot = targetPanel.pivot;
            savedAnchoredPosition = targetPanel.anchoredPosition;
            savedSizeDelta = targetPanel.sizeDelta;
            savedScale = targetPanel.localScale;

            targetPanel.anchorMin = Vector2.zero;
            targetPanel.anchorMax = Vector2.one;
            targetPanel.pivot = new Vector2(0.5f, 0.5f);
            targetPanel.anchoredPosition = Vector2.zero;
            // With anchors stretched to the parent, a negative sizeDelta shrinks the panel: the
            // default margin of 24 gives −48 on each axis, an inset of 24 on every side.
            targetPanel.sizeDelta = -fullscreenMargin * 2.0f;
            targetPanel.localScale = Vector3.one;
            // Moves the panel to the end of its siblings so it draws over them; RestoreLayout
            // leaves this order unchanged.
            targetPanel.SetAsLastSibling();
            IsFullscreen = true;
            UpdateButtonLabel();
        }

        void RestoreLayout()
        {
            targetPanel.anchorMin = savedAnchorMin;
            targetPanel.anchorMax = savedAnchorMax;
            targetPanel.pivot = savedPivot;
            targetPanel.anchoredPosition = savedAnchoredPosition;
            targetPanel.sizeDelta = savedSizeDelta;
            targetPanel.localScale = savedScale;
            IsFullscreen = false;
            UpdateButtonLabel();
        }

        void UpdateButtonLabel()
        {
            if (buttonText != null)
                buttonText.text = IsFullscreen ? "RESTORE VIEW" : "FULL SCREEN";
        }
    }
}
