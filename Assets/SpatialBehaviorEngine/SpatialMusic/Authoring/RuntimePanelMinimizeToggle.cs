/*
 * Minimizes a runtime panel by hiding a list of content objects and shrinking the panel's height,
 * and restores both on the next toggle. Initialize runs on Awake and on every OnEnable. It finds
 * the button and its label when they are not assigned, captures the panel size once, and registers
 * the click handler. Minimize records the current size and each object's active state before
 * hiding anything, and Restore writes those recorded values back, so every restore depends on the
 * state saved by the preceding minimize.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Adds a minimize/restore action to runtime control panels.
    /// The panel itself is resized while its content is hidden.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RuntimePanelMinimizeToggle : MonoBehaviour
    {
        public bool IsMinimized { get; private set; }

        public RectTransform targetPanel;
        public Button triggerButton;
        public Text buttonText;

        /// <summary>
        /// Content that disappears while the panel is minimized.
        /// </summary>
        public GameObject[] contentObjects = new GameObject[0];

        /// <summary>
        /// Only the height changes when minimized, and the inspector keeps it at 42 or more; for
        /// example, a 400x300 panel becomes 400x62.
        /// </summary>
        [Min(42f)] public float minimizedHeight = 62f;

        /// <summary>
        /// Overwritten on every Minimize, so a size change made while the panel is expanded is what
        /// Restore brings back.
        /// </summary>
        private Vector2 expandedSize;
        /// <summary>
        /// Parallel to contentObjects by index and holds each object's activeSelf from the last
        /// Minimize.
        /// </summary>
        private bool[] expandedActiveStates = new bool[0];
        private bool layoutCaptured;

        private void Awake()
        {
            Initialize();
        }

        private void OnEnable()
        {
            Initialize();
        }

        private void OnDestroy()
        {
            if (triggerButton != null)
            {
                triggerButton.onClick.RemoveListener(ToggleMinimized);
            }
        }

        public void Initialize()
        {
            if (triggerButton == null)
            {
                triggerButton = GetComponent<Button>();
            }

            if (buttonText == null && triggerButton != null)
            {
                buttonText = triggerButton.GetComponentInChildren<Text>(true);
            }

            if (!layoutCaptured && targetPanel != null)
            {
                CaptureLayout();
            }

            if (triggerButton != null)
            {
                // Removing before adding keeps exactly one registration, even though Initialize
                // runs on both Awake and every OnEnable.
                triggerButton.onClick.RemoveListener(ToggleMinimized);
                triggerButton.onClick.AddListener(ToggleMinimized);
            }

            UpdateButtonLabel();
        }

        public void ToggleMinimized()
        {
            if (targetPanel == null)
            {
                return;
            }

            if (IsMinimized)
            {
                Restore();
            }
            else
            {
                Minimize();
            }
        }

        private void Minimize()
        {
            if (!layoutCaptured)
            {
                CaptureLayout();
            }

            // Re-reads the current size instead of trusting the captured layout, so resizes made
            // since the last capture are kept.
            expandedSize = targetPanel.sizeDelta;

            int count = contentObjects != null ? contentObjects.Length : 0;
            // Reallocated when contentObjects has changed length since the last capture.
            if (expandedActiveStates.Length != count)
            {
                expandedActiveStates = new bool[count];
            }

            for (int index = 0; index < count; index++)
            {
                GameObject content = contentObjects[index];
                // A null entry records false, so Restore has nothing to reactivate for that slot.
                expandedActiveStates[index] = content != null && content.activeSelf;
                content?.SetActive(false);
            }

            targetPanel.sizeDelta = new Vector2(expandedSize.x, minimizedHeight);
            IsMinimized = true;
            UpdateButtonLabel();
        }

        private void CaptureLayout()
        {
            if (targetPanel == null)
            {
                return;
            }

            expandedSize = targetPanel.sizeDelta;
            expandedActiveStates = new bool[contentObjects != null ? contentObjects.Length : 0];
            layoutCaptured = true;
        }

        private void Restore()
        {
            targetPanel.sizeDelta = expandedSize;

            // Taking the shorter length covers a contentObjects array that changed size after
            // Minimize; objects beyond the recorded states are left as they are.
            int count = Mathf.Min(contentObjects != null ? contentObjects.Length : 0, expandedActiveStates.Length);
            for (int index = 0; index < count; index++)
            {
                if (contentObjects[index] != null)
                {
                    contentObjects[index].SetActive(expandedActiveStates[index]);
                }
            }

            IsMinimized = false;
            UpdateButtonLabel();
        }

        private void UpdateButtonLabel()
        {
            if (buttonText != null)
            {
                buttonText.text = IsMinimized ? "RESTORE" : "MINIMIZE";
            }
        }
    }
}
