/*
 * Turns pointer and touch input into an orbit camera around a pivot transform, keeping the view as
 * three numbers: yaw, pitch and distance from the pivot. Awake records the starting camera and
 * pivot poses and derives those numbers from them. Each LateUpdate reads touch first and then the
 * mouse, and routes drags, wheel and pinch to Orbit, Pan or Zoom. Each of those edits the numbers
 * or moves the pivot, then calls ApplyView, which rebuilds the camera's rotation and position from
 * scratch. ResetView puts the recorded poses back and recomputes the numbers, so later input
 * continues from the restored view.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Viewport orbit camera for the stage view.
    ///
    /// Attach this script to the same GameObject as the Camera that renders the stage.
    /// It orbits around the view pivot. Drag/right-drag/wheel are handled in LateUpdate.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RealSongStageOrbitController : MonoBehaviour
    {
        public Camera controlledCamera;
        public Transform viewPivot;
        public Button resetButton;
        public Text helpText;

        /// <summary>
        /// At 0.18 degrees per pixel, a 100 pixel drag turns the view by 18 degrees.
        /// </summary>
        public float orbitDegreesPerPixel = 0.18f;
        public float panScale = 0.0016f;
        public float zoomScale = 0.16f;
        /// <summary>
        /// Distance bounds in world units; Zoom and CalculateOrbitFromCurrentView both clamp
        /// distance into this range.
        /// </summary>
        public float minimumDistance = 4.5f;
        public float maximumDistance = 22.0f;
        /// <summary>
        /// x is the lowest and y the highest pitch in degrees that Orbit allows; positive pitch
        /// looks down from above the pivot.
        /// </summary>
        public Vector2 pitchLimits = new Vector2(-8.0f, 72.0f);

        Vector3 defaultPivotPosition;
        Vector3 defaultCameraPosition;
        Quaternion defaultCameraRotation;
        float yaw;
        float pitch;
        float distance;

        void Awake()
        {
            if (controlledCamera == null)
                controlledCamera = GetComponent<Camera>();
            // Runs in Awake so the defaults and orbit state exist before the first LateUpdate; if
            // either reference is missing, nothing is captured.
            CaptureDefaultView();
        }

        void Start()
        {
            if (resetButton != null)
            {
                // Clears listeners added at runtime before registering ResetView, so ResetView is
                // the only runtime listener left on the button.
                resetButton.onClick.RemoveAllListeners();
                resetButton.onClick.AddListener(ResetView);
            }
            if (helpText != null)
                helpText.text = "Drag: orbit   ·   Right drag: pan   ·   Wheel/pinch: zoom";
        }

        void LateUpdate()
        {
            HandleInputSystem();
        }

        public void Orbit(Vector2 screenDelta)
        {
            // Yaw is left unbounded; Quaternion.Euler treats angles that differ by 360 degrees the
            // same.
            yaw += screenDelta.x * orbitDegreesPerPixel;
            // Moving the mouse/finger down lifts the camera above the stage.
            pitch = Mathf.Clamp(pitch - screenDelta.y * orbitDegreesPerPixel, pitchLimits.x, pitchLimits.y);
            ApplyView();
        }

        public void Pan(Vector2 screenDelta)
        {
            if (controlledCamera == null || viewPivot == null)
                return;
            // Pan speed grows with distance: at distance 10, a 100 pixel drag shifts the pivot
            // 0.0016 × 10 × 100 = 1.6 units.
            float scale = panScale * Mathf.Max(1.0f, distance);
            // Moves the pivot against the pointer along the camera's own right and up axes, so the
            // stage appears to follow the drag.
            Vector3 worldDelta = (-controlledCamera.transform.right * screenDelta.x - controlledCamera.transform.up * screenDelta.y) * scale;
            viewPivot.position += worldDelta;
            ApplyView();
        }

        public void Zoom(float wheelOrPinchDelta)
        {
            // Exponential zoom changes distance by the same ratio per step: a delta of 1
            // multiplies it by e^-0.16 ≈ 0.852, so 10 becomes about 8.52; negative deltas move
            // away.
            distance = Mathf.Clamp(distance * Mathf.Exp(-wheelOrPinchDelta * zoomScale), minimumDistance, maximumDistance);
            ApplyView();
        }

        public void ResetView()
        {
            if (controlledCamera == null || viewPivot == null)
                return;
            viewPivot.position = defaultPivotPosition;
            controlledCamera.transform.position = defaultCameraPosition;
            controlledCamera.transform.rotation = defaultCameraRotation;
            // Converts the restored pose back into yaw, pitch and distance so the next Orbit, Pan
            // or Zoom starts from it.
            CalculateOrbitFromCurrentView();
        }

        void CaptureDefaultView()
        {
            if (controlledCamera == null || viewPivot == null)
                return;
            defaultPivotPosition = viewPivot.position;
            defaultCameraPosition = controlledCamera.transform.position;
            defaultCameraRotation = controlledCamera.transform.rotation;
            CalculateOrbitFromCurrentView();
        }

        void CalculateOrbitFromCurrentView()
        {
            Vector3 offset = controlledCamera.transform.position - viewPivot.position;
            // Only distance is clamped here; pitch may lie outside pitchLimits until the next
            // Orbit call clamps it.
            distance = Mathf.Clamp(offset.magnitude, minimumDistance, maximumDistance);
            Vector3 direction = (-offset).normalized;
            // These invert the forward vector of Quaternion.Euler(pitch, yaw, 0), which is (sin
            // yaw·cos pitch, −sin pitch, cos yaw·cos pitch); a camera above the pivot looks down,
            // so direction.y is negative and pitch comes out positive.
            yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            pitch = -Mathf.Asin(Mathf.Clamp(direction.y, -1.0f, 1.0f)) * Mathf.Rad2Deg;
        }

        void ApplyView()
        {
            if (controlledCamera == null || viewPivot == null)
                return;
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0.0f);
            controlledCamera.transform.rotation = rotation;
            // Backing off along the new forward vector keeps the pivot on the view axis at exactly
            // distance; any roll in the starting camera is dropped once this runs.
            controlledCamera.transform.position = viewPivot.position - controlledCamera.transform.forward * distance;
        }

        void HandleInputSystem()
        {
            // Two fingers take priority over single-finger orbit. Pan from their midpoint motion
            // and zoom from their changing separation.
            var touch = Touchscreen.current;
            if (touch != null)
            {
                var first = touch.touches[0];
                var second = touch.touches[1];
                bool firstActive = first.press.isPressed;
                bool secondActive = second.press.isPressed;
                if (firstActive && secondActive)
                {
                    Vector2 current1 = first.position.ReadValue();
                    Vector2 current2 = second.position.ReadValue();
                    Vector2 delta1 = first.delta.ReadValue();
                    Vector2 delta2 = second.delta.ReadValue();
                    // Subtracting this frame's deltas recovers where the fingers were last frame,
                    // so the pinch measures the change in separation within one frame.
                    float previousDistance = Vector2.Distance(current1 - delta1, current2 - delta2);
                    float currentDistance = Vector2.Distance(current1, current2);
                    Pan((delta1 + delta2) * 0.5f);
                    // Spreading the fingers 100 pixels further apart gives Zoom(1), which moves in
                    // by about 15 percent.
                    Zoom((currentDistance - previousDistance) / 100.0f);
                    return;
                }
                // A single finger orbits only when it is not over UI; if no finger is pressed,
                // input falls through to the mouse.
                if (firstActive && !IsPointerOverUi(first.touchId.ReadValue()))
                {
                    Orbit(first.delta.ReadValue());
                    return;
                }
            }

            var mouse = Mouse.current;
            if (mouse == null || IsPointerOverUi(-1))
                return;
            Vector2 mouseDelta = mouse.delta.ReadValue();
            // Buttons are checked independently, so holding left and right together both orbits
            // and pans with the same delta.
            if (mouse.leftButton.isPressed)
                Orbit(mouseDelta);
            if (mouse.rightButton.isPressed || mouse.middleButton.isPressed)
                Pan(mouseDelta);
            float wheel = mouse.scroll.ReadValue().y;
            // The threshold skips frames with no scroll; a reading of 120 becomes Zoom(1).
            if (Mathf.Abs(wheel) > 0.01f)
                Zoom(wheel / 120.0f);
        }

        static bool IsPointerOverUi(int pointerId)
        {
            // Without an EventSystem nothing counts as over UI, so all input reaches the camera.
            if (EventSystem.current == null)
                return false;
            return pointerId < 0 ? EventSystem.current.IsPointerOverGameObject() : EventSystem.current.IsPointerOverGameObject(pointerId);
        }
    }
}
