/*
 * Lets a small UI handle move or uniformly scale a target panel by dragging, and restore it by
 * double-clicking. The panel's first observed position, size and scale are recorded once, in Awake
 * or at the first drag or double-click, and a double-click puts those back. A drag records the
 * pointer and the panel's state at its start, in the parent's local space, and each OnDrag sets
 * the panel from that start plus the total pointer offset, so small errors don't build up over a
 * long drag. Moves are then nudged so part of the panel stays inside its parent.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Runtime handle that moves or scales a target panel in memory only.
    /// A double click restores the layout captured first.
    /// </summary>

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class RuntimeAdjustablePanelHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IPointerClickHandler
    {
        public RectTransform targetPanel;
        public RuntimePanelHandleMode mode;
        [Range(0.5f, 1.0f)] public float minimumScale = 0.75f;
        [Range(1.0f, 2.0f)] public float maximumScale = 1.5f;
        /// <summary>
        /// Scale changes by this much per pixel of combined drag, halved again in OnDrag.
        /// </summary>
        [Min(0.0005f)] public float scaleSensitivity = 0.0025f;

        /// <summary>
        /// Set in TryPrepareDrag; OnDrag does nothing until a begin-drag has found it.
        /// </summary>
        RectTransform parentRect;
        Vector2 dragStartPointer;
        Vector2 dragStartPosition;
        Vector2 dragStartSize;
        Vector3 dragStartScale;
        Vector2 authoredPosition;
        Vector2 authoredSize;
        Vector3 authoredScale;
        /// <summary>
        /// Once true, later captures are ignored, so a restore always returns to the first layout
        /// seen.
        /// </summary>
        bool authoredLayoutCaptured;
        /// <summary>
        /// Reused for GetWorldCorners so dragging allocates no array per event.
        /// </summary>
        readonly Vector3[] worldCorners = new Vector3[4];

        void Awake()
        {
            CaptureAuthoredLayout();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!TryPrepareDrag(eventData, out Vector2 pointer))
                return;
            dragStartPointer = pointer;
            dragStartPosition = targetPanel.anchoredPosition;
            dragStartSize = targetPanel.sizeDelta;
            dragStartScale = targetPanel.localScale;
            eventData.Use();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (targetPanel == null || parentRect == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, eventData.position, eventData.pressEventCamera, out Vector2 pointer))
                return;

            // Offset from the drag start, not from the previous event.
            Vector2 delta = pointer - dragStartPointer;
            if (mode == RuntimePanelHandleMode.Move)
            {
                targetPanel.anchoredPosition = dragStartPosition + delta;
                KeepHeaderReachable();
            }
            else
            {
                // Dragging right and down grows the panel, or left and down for
                // ScaleFromBottomLeft: a drag of 100 right and 100 down adds (100 + 100) × 0.0025
                // × 0.5 = 0.25, so scale 1 becomes 1.25 before clamping.
                float horizontalDrag = mode == RuntimePanelHandleMode.ScaleFromBottomLeft ? -delta.x : delta.x;
                float scale = Mathf.Clamp(dragStartScale.x + (horizontalDrag - delta.y) * scaleSensitivity * 0.5f, minimumScale, maximumScale);
                // Size and position are reset to their start values, so a scale drag changes only
                // localScale; only the start x scale is read, and the result goes to x and y
                // alike.
                targetPanel.sizeDelta = dragStartSize;
                targetPanel.anchoredPosition = dragStartPosition;
                targetPanel.localScale = new Vector3(scale, scale, 1.0f);
            }
            eventData.Use();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Single clicks are ignored; only the second or later click of a multi-click restores.
            if (eventData.clickCount < 2 || targetPanel == null)
                return;
            // If nothing was captured before, this captures the current layout, so the restore
            // leaves the panel as it is.
            CaptureAuthoredLayout();
            targetPanel.anchoredPosition = authoredPosition;
            targetPanel.sizeDelta = authoredSize;
            targetPanel.localScale = authoredScale;
            eventData.Use();
        }

        bool TryPrepareDrag(PointerEventData eventData, out Vector2 pointer)
        {
            pointer = Vector2.zero;
            if (targetPanel == null)
                return false;
            CaptureAuthoredLayout();
            parentRect = targetPanel.parent as RectTransform;
            // Pointer positions are taken in the parent's local space, where the drag offsets are
            // measured.
            return parentRect != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, eventData.position, eventData.pressEventCamera, out pointer);
        }

        void CaptureAuthoredLayout()
        {
            if (authoredLayoutCaptured || targetPanel == null)
                return;
            authoredPosition = targetPanel.anchoredPosition;
            authoredSize = targetPanel.sizeDelta;
            authoredScale = targetPanel.localScale;
            authoredLayoutCaptured = true;
        }

        void KeepHeaderReachable()
        {
            if (targetPanel == null || parentRect == null)
                return;
            targetPanel.GetWorldCorners(worldCorners);
            // Corners 0 and 2 are the bottom-left and top-right; converting them gives the panel's
            // extent in parent space.
            Vector3 localMin = parentRect.InverseTransformPoint(worldCorners[0]);
            Vector3 localMax = parentRect.InverseTransformPoint(worldCorners[2]);
            Rect parent = parentRect.rect;
            const float keepVisible = 48.0f;
            Vector2 correction = Vector2.zero;
            // If less than 48 units of the panel remain inside past an edge, it is pushed back
            // until 48 remain: with parent xMin −400 and the panel's right edge at −500,
            // correction.x is 148, bringing that edge to −352.
            if (localMax.x < parent.xMin + keepVisible) correction.x += parent.xMin + keepVisible - localMax.x;
            else if (localMin.x > parent.xMax - keepVisible) correction.x -= localMin.x - (parent.xMax - keepVisible);
            // Vertical follows the same rule, and only one side per axis is corrected.
            if (localMax.y < parent.yMin + keepVisible) correction.y += parent.yMin + keepVisible - localMax.y;
            else if (localMin.y > parent.yMax - keepVisible) correction.y -= localMin.y - (parent.yMax - keepVisible);
            targetPanel.anchoredPosition += correction;
        }
    }
}
