/*
 * Records a spatial performance by sampling the demo controller's component visuals at a fixed
 * real-time interval and saving the result through a persistent recording store. StartRecording
 * builds a fresh recording from the selected song, the estimated BPM and a copy of the custom
 * trajectory library. While recording, Update appends one frame per component on every sampling
 * tick. Both save methods pass the recording to the store and stop recording only when the save
 * succeeds, so after a failed save sampling continues and the frames are kept. Initialize replaces
 * any existing button listeners with start and save actions.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    public sealed class SpatialSongPerformanceRecorder : MonoBehaviour
    {
        public RealSongSpatialMusicDemoController controller;
        public Text statusText;
        public Button recordButton;
        public Button saveButton;
        /// <summary>
        /// Seconds between sampling ticks; Update never uses a value below 0.02.
        /// </summary>
        public float sampleInterval = 0.05f;

        public bool IsRecording { get; private set; }

        private readonly ISpatialMusicRecordingStore recordingStore =
            new PersistentSpatialMusicRecordingStore();
        private SpatialSongPerformanceRecording recording;
        /// <summary>
        /// Compared against unscaled time; StartRecording resets it to zero so the first Update
        /// after starting samples at once.
        /// </summary>
        private float nextSampleTime;

        public void Initialize(RealSongSpatialMusicDemoController owner)
        {
            controller = owner;
            if (recordButton != null)
            {
                recordButton.onClick.RemoveAllListeners();
                recordButton.onClick.AddListener(StartRecording);
            }

            if (saveButton != null)
            {
                saveButton.onClick.RemoveAllListeners();
                saveButton.onClick.AddListener(StopAndSaveRecording);
            }
        }

        private void Update()
        {
            if (!IsRecording || controller == null || Time.unscaledTime < nextSampleTime)
            {
                return;
            }

            // Unscaled time keeps sampling going when the time scale is changed or zero. For
            // example, at time 10.0 with an interval of 0.05 the next tick is 10.05, and an
            // interval of 0.01 is raised to 0.02.
            nextSampleTime = Time.unscaledTime + Mathf.Max(0.02f, sampleInterval);
            // Each tick adds one frame per component, all sharing the same songTime, so the frame
            // count equals the number of components multiplied by the number of ticks.
            for (int index = 0; index < controller.componentVisuals.Length; index++)
            {
                RealSongComponentVisual component = controller.componentVisuals[index];
                // Enum settings are stored by name, and a component without a visual transform is
                // recorded at the origin.
                recording.frames.Add(new SpatialSongRecordedFrame
                {
                    songTime = controller.currentSongTime,
                    componentId = component.elementId,
                    worldPosition = component.visualTransform != null ? component.visualTransform.position : Vector3.zero,
                    trajectory = component.motionMode.ToString(),
                    localIntensity = component.localIntensity,
                    baseSpeed = component.motionSpeed,
                    speedEvolution = component.speedEvolution.ToString(),
                    correlation = component.correlationMode.ToString()
                });
            }

            SetStatus("RECORDING  " + recording.frames.Count + " component samples");
        }

        public void StartRecording()
        {
            if (controller == null || controller.availableSongs.Length == 0)
            {
                return;
            }

            // Clamping keeps an out-of-range selection on a valid song; for example, index 5 with
            // three songs picks index 2.
            RealSongCatalogEntry entry = controller.availableSongs[Mathf.Clamp(controller.selectedSongIndex, 0, controller.availableSongs.Length - 1)];
            // Starting again replaces any recording in progress and discards its frames. The
            // timestamp uses the round-trip "o" format.
            recording = new SpatialSongPerformanceRecording
            {
                songId = entry.songId,
                songName = entry.displayName,
                createdAtUtc = DateTime.UtcNow.ToString("o"),
                bpm = controller.estimatedBpm,
                customTrajectories = CopyCustomTrajectories(controller.customTrajectoryLibrary)
            };

            IsRecording = true;
            nextSampleTime = 0f;
            SetStatus("RECORDING spatial performance…");
        }

        public void StopAndSaveRecording()
        {
            if (!IsRecording || recording == null)
            {
                return;
            }

            // On failure IsRecording stays true, so the same recording can be saved again later.
            if (recordingStore.TrySave(recording, out string path, out string error))
            {
                IsRecording = false;
                LastSavedPath = path;
                SetStatus("Saved " + recording.frames.Count + " samples\n" + LastSavedPath);
            }
            else
            {
                SetStatus("Could not save recording: " + error);
            }
        }

        /// <summary>
        /// Same as the button version but writes to a caller-chosen path and reports the error;
        /// when recording has not started, the status text is left unchanged.
        /// </summary>
        public bool StopAndSaveRecording(string destinationPath, out string error)
        {
            error = string.Empty;
            if (!IsRecording || recording == null)
            {
                error = "Start recording before saving a spatial song.";
                return false;
            }

            if (!recordingStore.TrySaveTo(recording, destinationPath, out string path, out error))
            {
                SetStatus("Could not save recording: " + error);
                return false;
            }

            IsRecording = false;
            LastSavedPath = path;
            SetStatus("Saved " + recording.frames.Count + " samples\n" + LastSavedPath);
            return true;
        }

        public string LastSavedPath { get; private set; } = string.Empty;

        private void SetStatus(string value)
        {
            if (statusText != null)
            {
                statusText.text = value;
            }
        }

        private static RealSongCustomTrajectoryData[] CopyCustomTrajectories(RealSongCustomTrajectoryData[] library)
        {
            if (library == null)
            {
                return new RealSongCustomTrajectoryData[0];
            }

            RealSongCustomTrajectoryData[] copy = new RealSongCustomTrajectoryData[library.Length];
            // Copying into a new array means that later replacing entries in the controller's
            // library does not change the recording.
            Array.Copy(library, copy, library.Length);
            return copy;
        }
    }
}
