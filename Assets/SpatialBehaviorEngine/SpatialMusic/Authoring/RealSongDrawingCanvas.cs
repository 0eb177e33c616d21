/*
 * A UI graphic that lets the pointer draw inside a normalized 0..1 square and renders the grid and
 * strokes as quads. It keeps committed strokes plus one active stroke. A gesture captures the
 * current tool on pointer down, reshapes or extends the active stroke on drag, and commits it on
 * pointer up. The eraser cuts committed strokes apart. SetPoints loads an array as a single
 * stroke, and GetPoints commits, concatenates the strokes and drops near-duplicate points, sorting
 * by x for speed plots. Every change marks the vertices dirty so that OnPopulateMesh rebuilds the
 * mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Works together with RealSongPaintingTool instead of duplicating it. Works like a
    /// drawing tool: show a line/circle/curve while dragging, commit it when the gesture
    /// ends, and erase only strokes touched by the brush.
    /// </summary>
    public sealed class RealSongDrawingCanvas : MaskableGraphic, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// In normalized units: the pen adds a point only after moving more than 1.2% of the plot's
        /// size.
        /// </summary>
        private const float PenSampleDistance = 0.012f;
        /// <summary>
        /// Committed points closer than this normalized distance to the eraser position are
        /// removed.
        /// </summary>
        private const float EraserRadius = 0.075f;
        /// <summary>
        /// A circle uses 49 samples, with the first and last at the same angle. A curve uses 48.
        /// </summary>
        private const int ShapeSampleCount = 48;

        public Color lineColor = new Color(0.2f, 0.9f, 1.0f, 1f);
        public bool speedPlot;
        public RealSongPaintingTool tool = RealSongPaintingTool.Pen;

        private readonly List<List<Vector2>> committedStrokes = new List<List<Vector2>>();
        /// <summary>
        /// Preallocated to hold a full circle.
        /// </summary>
        private readonly List<Vector2> activeStroke = new List<Vector2>(ShapeSampleCount + 1);
        private Vector2 gestureStart;
        /// <summary>
        /// Each gesture keeps the tool it began with. SetTool commits any gesture in progress
        /// before changing tool.
        /// </summary>
        private RealSongPaintingTool gestureTool;
        private bool gestureActive;

        public int StrokeCount => committedStrokes.Count;
        /// <summary>
        /// Includes the uncommitted active stroke.
        /// </summary>
        public int PointCount
        {
            get
            {
                int count = activeStroke.Count;
                for (int index = 0; index < committedStrokes.Count; index++)
                {
                    count += committedStrokes[index].Count;
                }

                return count;
            }
        }

        public void SetTool(int value)
        {
            CommitActiveStroke();
            // Out-of-range values are clamped to the enum's span, from 0 to Circle.
            tool = (RealSongPaintingTool)Mathf.Clamp(value, 0, (int)RealSongPaintingTool.Circle);
        }

        public void SetPoints(Vector2[] values)
        {
            committedStrokes.Clear();
            activeStroke.Clear();
            gestureActive = false;
            // A null or empty array leaves the canvas blank.
            if (values != null && values.Length > 0)
            {
                List<Vector2> stroke = new List<Vector2>(values.Length);
                for (int index = 0; index < values.Length; index++)
                {
                    stroke.Add(Clamp(values[index]));
                }

                committedStrokes.Add(stroke);
            }

            SetVerticesDirty();
        }

        public Vector2[] GetPoints()
        {
            CommitActiveStroke();
            List<Vector2> combined = new List<Vector2>(PointCount);
            for (int strokeIndex = 0; strokeIndex < committedStrokes.Count; strokeIndex++)
            {
                List<Vector2> stroke = committedStrokes[strokeIndex];
                for (int pointIndex = 0; pointIndex < stroke.Count; pointIndex++)
                {
                    Vector2 candidate = stroke[pointIndex];
                    // Points within 0.0001 of the previously kept point are dropped. Strokes are
                    // joined end to start in the order they were committed.
                    if (combined.Count == 0 || Vector2.Distance(combined[combined.Count - 1], candidate) > 0.0001f)
                    {
                        combined.Add(candidate);
                    }
                }
            }

            Vector2[] result = combined.ToArray();
            // Sorting by x turns the speed plot into a function of progress. The order the points
            // were drawn in is lost.
            if (speedPlot)
            {
                System.Array.Sort(result, (left, right) => left.x.CompareTo(right.x));
            }

            return result;
        }

        public void ClearDrawing()
        {
            committedStrokes.Clear();
            activeStroke.Clear();
            gestureActive = false;
            SetVerticesDirty();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (TryGetPoint(eventData, out Vector2 point))
            {
                BeginStrokeNormalized(point);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (TryGetPoint(eventData, out Vector2 point))
            {
                ContinueStrokeNormalized(point);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // When the release position cannot be mapped onto the rect, the gesture is committed
            // without a final point.
            if (TryGetPoint(eventData, out Vector2 point))
            {
                EndStrokeNormalized(point);
            }
            else
            {
                CommitActiveStroke();
            }
        }

        public void BeginStrokeNormalized(Vector2 point)
        {
            // Commits any leftover gesture, so an unfinished stroke is never lost.
            CommitActiveStroke();
            point = Clamp(point);
            gestureStart = point;
            gestureTool = tool;
            gestureActive = true;

            // Eraser gestures never build an active stroke. They modify the committed strokes
            // directly.
            if (gestureTool == RealSongPaintingTool.Eraser)
            {
                Erase(point);
            }
            else if (gestureTool == RealSongPaintingTool.Pen)
            {
                activeStroke.Add(point);
            }
            else
            {
                RebuildActiveShape(point);
            }

            SetVerticesDirty();
        }

        public void ContinueStrokeNormalized(Vector2 point)
        {
            if (!gestureActive)
            {
                return;
            }

            point = Clamp(point);
            if (gestureTool == RealSongPaintingTool.Eraser)
            {
                Erase(point);
            }
            else if (gestureTool == RealSongPaintingTool.Pen)
            {
                AddPenPoint(point);
            }
            else
            {
                RebuildActiveShape(point);
            }

            SetVerticesDirty();
        }

        public void EndStrokeNormalized(Vector2 point)
        {
            if (!gestureActive)
            {
                return;
            }

            // The release point is applied before committing, so shapes end exactly where the
            // pointer was released.
            ContinueStrokeNormalized(point);
            CommitActiveStroke();
        }

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            Rect rect = GetPixelAdjustedRect();

            Color grid = new Color(0.45f, 0.62f, 0.75f, 0.18f);
            // Draws five lines in each direction, at 0, 25, 50, 75 and 100% of the rect.
            for (int index = 0; index <= 4; index++)
            {
                float fraction = index / 4f;
                AddLine(
                    helper,
                    new Vector2(Mathf.Lerp(rect.xMin, rect.xMax, fraction), rect.yMin),
                    new Vector2(Mathf.Lerp(rect.xMin, rect.xMax, fraction), rect.yMax),
                    1f,
                    grid);
                AddLine(
                    helper,
                    new Vector2(rect.xMin, Mathf.Lerp(rect.yMin, rect.yMax, fraction)),
                    new Vector2(rect.xMax, Mathf.Lerp(rect.yMin, rect.yMax, fraction)),
                    1f,
                    grid);
            }

            for (int strokeIndex = 0; strokeIndex < committedStrokes.Count; strokeIndex++)
            {
                DrawStroke(helper, committedStrokes[strokeIndex], rect, lineColor);
            }

            // The in-progress stroke is drawn at 0.72 alpha to set it apart from committed
            // strokes.
            Color preview = new Color(lineColor.r, lineColor.g, lineColor.b, 0.72f);
            DrawStroke(helper, activeStroke, rect, preview);
        }

        private void AddPenPoint(Vector2 point)
        {
            if (activeStroke.Count == 0 ||
                Vector2.Distance(activeStroke[activeStroke.Count - 1], point) > PenSampleDistance)
            {
                activeStroke.Add(point);
            }
        }

        /// <summary>
        /// Shapes are rebuilt from scratch on every drag event, from gestureStart to the current
        /// point.
        /// </summary>
        private void RebuildActiveShape(Vector2 end)
        {
            activeStroke.Clear();
            if (gestureTool == RealSongPaintingTool.StraightLine)
            {
                activeStroke.Add(gestureStart);
                activeStroke.Add(end);
                return;
            }

            if (gestureTool == RealSongPaintingTool.Circle)
            {
                // The shape is centred on gestureStart, with separate x and y radii taken from the
                // drag extent, so it is an ellipse. Samples that fall outside 0..1 are clamped,
                // which flattens the shape at the plot edges.
                Vector2 radius = end - gestureStart;
                for (int index = 0; index <= ShapeSampleCount; index++)
                {
                    float angle = index / (float)ShapeSampleCount * Mathf.PI * 2f;
                    activeStroke.Add(Clamp(gestureStart + new Vector2(
                        Mathf.Cos(angle) * Mathf.Abs(radius.x),
                        Mathf.Sin(angle) * Mathf.Abs(radius.y))));
                }

                return;
            }

            // The curve is a quadratic Bézier whose control point sits 0.35 × the chord length off
            // the midpoint, at right angles to the chord. For example, start (0,0) and end (1,0)
            // give delta (1,0) and control (0.5, 0.35), so the curve bulges upward.
            Vector2 delta = end - gestureStart;
            Vector2 control = (gestureStart + end) * 0.5f + new Vector2(-delta.y, delta.x) * 0.35f;
            for (int index = 0; index < ShapeSampleCount; index++)
            {
                float fraction = index / (float)(ShapeSampleCount - 1);
                Vector2 point = (1f - fraction) * (1f - fraction) * gestureStart +
                    2f * (1f - fraction) * fraction * control +
                    fraction * fraction * end;
                activeStroke.Add(Clamp(point));
            }
        }

        private void CommitActiveStroke()
        {
            if (!gestureActive)
            {
                return;
            }

            // A copy is stored because activeStroke is reused. Eraser gestures and empty strokes
            // add nothing.
            if (gestureTool != RealSongPaintingTool.Eraser && activeStroke.Count > 0)
            {
                committedStrokes.Add(new List<Vector2>(activeStroke));
            }

            activeStroke.Clear();
            gestureActive = false;
            SetVerticesDirty();
        }

        private void Erase(Vector2 point)
        {
            // Iterating backwards means the pieces inserted at strokeIndex are never revisited in
            // this pass.
            for (int strokeIndex = committedStrokes.Count - 1; strokeIndex >= 0; strokeIndex--)
            {
                List<Vector2> stroke = committedStrokes[strokeIndex];
                List<List<Vector2>> split = new List<List<Vector2>>();
                List<Vector2> current = null;

                for (int pointIndex = 0; pointIndex < stroke.Count; pointIndex++)
                {
                    if (Vector2.Distance(stroke[pointIndex], point) < EraserRadius)
                    {
                        current = null;
                        continue;
                    }

                    if (current == null)
                    {
                        current = new List<Vector2>();
                        split.Add(current);
                    }

                    current.Add(stroke[pointIndex]);
                }

                committedStrokes.RemoveAt(strokeIndex);
                // Inserting the pieces in reverse at one index keeps them in their original order.
                // A fully erased stroke leaves no piece, and an untouched stroke comes back as one
                // piece.
                for (int index = split.Count - 1; index >= 0; index--)
                {
                    if (split[index].Count > 0)
                    {
                        committedStrokes.Insert(strokeIndex, split[index]);
                    }
                }
            }
        }

        private void DrawStroke(VertexHelper helper, List<Vector2> stroke, Rect rect, Color color)
        {
            if (stroke == null)
            {
                return;
            }

            // A stroke with fewer than two points draws nothing.
            for (int index = 1; index < stroke.Count; index++)
            {
                AddLine(helper, ToRect(stroke[index - 1], rect), ToRect(stroke[index], rect), 3f, color);
            }
        }

        private bool TryGetPoint(PointerEventData eventData, out Vector2 point)
        {
            point = Vector2.zero;
            RectTransform rectTransform = transform as RectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rectTransform,
                    eventData.position,
                    eventData.pressEventCamera,
                    out Vector2 local))
            {
                return false;
            }

            Rect rect = rectTransform.rect;
            // The local position is converted to 0..1 fractions of the rect and clamped, so drags
            // past the edge stick to the border.
            point = Clamp(new Vector2(
                Mathf.InverseLerp(rect.xMin, rect.xMax, local.x),
                Mathf.InverseLerp(rect.yMin, rect.yMax, local.y)));
            return true;
        }

        private static Vector2 Clamp(Vector2 point)
        {
            return new Vector2(Mathf.Clamp01(point.x), Mathf.Clamp01(point.y));
        }

        private static Vector2 ToRect(Vector2 point, Rect rect)
        {
            return new Vector2(
                Mathf.Lerp(rect.xMin, rect.xMax, point.x),
                Mathf.Lerp(rect.yMin, rect.yMax, point.y));
        }

        private static void AddLine(
            VertexHelper helper,
            Vector2 a,
            Vector2 b,
            float width,
            Color color)
        {
            Vector2 direction = b - a;
            // Segments shorter than about 0.03 pixels are skipped, which also avoids normalizing a
            // zero vector.
            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            // Offsetting both ends by half the width along the normal gives a quad that is width
            // pixels thick. It is built from two triangles.
            Vector2 normal = new Vector2(-direction.y, direction.x).normalized * width * 0.5f;
            int start = helper.currentVertCount;
            helper.AddVert(a - normal, color, Vector2.zero);
            helper.AddVert(a + normal, color, Vector2.zero);
            helper.AddVert(b + normal, color, Vector2.zero);
            helper.AddVert(b - normal, color, Vector2.zero);
            helper.AddTriangle(start, start + 1, start + 2);
            helper.AddTriangle(start, start + 2, start + 3);
        }
    }
}
