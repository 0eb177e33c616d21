/*
 * Updates a queue row's name, progress slider and status text, skipping the name text or slider
 * when unassigned; every status string goes through
 * SpatialMusicDesktopLocalization.SetCurrentText.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>
    /// One row of the desktop import queue, cloned from the scene's template row.
    /// </summary>
    public sealed class SpatialMusicImportQueueRowView : MonoBehaviour
    {
        public Text songNameText;
        public Slider progressSlider;
        public Text statusText;

        public void SetSongName(string songName)
        {
            if (songNameText != null)
            {
                songNameText.text = songName;
            }
        }

        public void SetProgress(float progress01, string message)
        {
            if (progressSlider != null)
            {
                // Clamped to 0–1 and set without notify, so slider listeners don't fire on
                // progress updates; a blank message shows "Processing".
                progressSlider.SetValueWithoutNotify(Mathf.Clamp01(progress01));
            }

            SetStatus(string.IsNullOrWhiteSpace(message) ? "Processing" : message);
        }

        public void SetComplete()
        {
            if (progressSlider != null)
            {
                // Completion fills the slider and shows "Ready"; SetFailed changes only the status
                // and leaves progress where it stopped.
                progressSlider.SetValueWithoutNotify(1f);
            }

            SetStatus("Ready");
        }

        public void SetFailed(string message)
        {
            SetStatus(message);
        }

        private void SetStatus(string message)
        {
            SpatialMusicDesktopLocalization.SetCurrentText(statusText, message);
        }
    }
}
