/*
 * Drives the portrait mobile interface around a RealSongSpatialMusicDemoController: it wires
 * buttons, sliders and dropdowns to the runtime, lists songs from three sources (the device media
 * library, processed songs on the phone, and the runtime's installed catalog), and runs an
 * on-device processing queue. Public handlers switch panels, call into the runtime and then
 * refresh the affected UI, while Update polls every 0.1 s for a package-picker result and redraws
 * playback state. Device songs the listener picks are queued and processed one at a time by a
 * coroutine, and each finished song is rescanned into the processed library so it can be played.
 * The focused visualization view opens only once a mode has been chosen and a song is loaded, in
 * either order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SpatialBehaviorEngine.SpatialMusic;
using SpatialBehaviorEngine.SpatialMusic.Authoring;
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.Apps.SpatialMusicAndroid
{
    /// <summary>
    /// Unity runs this component's Start and Update after components with a lower execution order
    /// value, such as those left at the default of 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class SpatialMusicAndroidController : MonoBehaviour
    {
        /// <summary>
        /// Runtime that owns playback, songs and component visuals. If it is left unassigned, Start
        /// searches the scene for one, and most methods here check for null before using it.
        /// </summary>
        public RealSongSpatialMusicDemoController spatialMusicController;

        [Header("View states")]
        public GameObject setupPanel;
        public GameObject focusControlsPanel;
        public GameObject songListPanel;
        public GameObject trajectoryPanel;

        [Header("Navigation")]
        public Button songInputButton;
        public Button modesButton;
        public Button closeQuickModesButton;
        public Button songsButton;
        public Button trajectoryButton;
        public Button closeSongListButton;
        public Button closeTrajectoryButton;

        [Header("Song list")]
        public Button[] songSlotButtons = new Button[0];
        public Text songListEmptyText;
        public InputField songSearchInput;
        public Button processedSongsTabButton;
        public Button deviceSongsTabButton;
        public Button importProcessedButton;
        public Button scanDeviceButton;
        public Text deviceSongStatusText;
        public Button previousSongPageButton;
        public Button nextSongPageButton;
        public Text songPageText;
        /// <summary>
        /// Labels are matched to songSlotButtons by index, and a shorter array leaves the extra
        /// slots unlabelled.
        /// </summary>
        public Text[] songSlotLabels = new Text[0];
        public Text songSearchResultsLabel;

        [Header("Processing queue")]
        public GameObject processingQueuePanel;
        public Text processingQueueSummaryText;
        /// <summary>
        /// The row arrays are parallel by index. The number of panels sets how many queue rows can
        /// show, and any items beyond that are counted as "+N MORE" in the summary.
        /// </summary>
        public GameObject[] processingRowPanels = new GameObject[0];
        public Text[] processingRowTitleTexts = new Text[0];
        public Text[] processingRowStatusTexts = new Text[0];
        public Slider[] processingRowProgressSliders = new Slider[0];
        public Button clearFinishedProcessingButton;

        [Header("Playback")]
        public Text songTitleText;
        public Text statusText;
        public Text periodText;
        public Text playbackTimeText;
        public Slider playbackProgressSlider;
        public Button playButton;
        public Text playButtonText;
        public Button originalPreviewButton;
        public Button spatialPreviewButton;

        [Header("Spatial ideas")]
        public Button singerPresetButton;
        public Button concertPresetButton;
        public Button dreamyPresetButton;

        [Header("Trajectory controls")]
        public Slider voiceDistanceSlider;
        public Slider movementSlider;
        public Slider energySlider;
        public Slider comfortSlider;
        public Text voiceDistanceValueText;
        public Text movementValueText;
        public Text energyValueText;
        public Text comfortValueText;
        public Text advancedBandTitleText;
        [Header("Advanced component controls")]
        public Button[] advancedBandButtons = new Button[0];
        public Text[] advancedBandButtonLabels = new Text[0];
        public Button advancedMuteButton;
        public Text advancedMuteButtonText;
        public Dropdown advancedMotionDropdown;
        public Slider advancedIntensitySlider;
        public Text advancedIntensityValueText;
        public Slider advancedSpeedSlider;
        public Text advancedSpeedValueText;
        public Dropdown advancedSpeedEvolutionDropdown;
        public Dropdown advancedCorrelationDropdown;
        public Dropdown advancedCenterModeDropdown;
        public Slider advancedCenterXSlider;
        public Slider advancedCenterYSlider;
        public Slider advancedCenterZSlider;
        public Text advancedCenterXValueText;
        public Text advancedCenterYValueText;
        public Text advancedCenterZValueText;
        public Button customPathsButton;

        /// <summary>
        /// SetButtonSelected fills a selected button with this color and an unselected one with
        /// UnselectedColor, and paints the label the opposite way so it stays readable.
        /// </summary>
        private static readonly Color SelectedColor = new Color(0.27f, 0.68f, 0.61f, 1f);
        private static readonly Color UnselectedColor = new Color(0.09f, 0.14f, 0.23f, 1f);
        /// <summary>
        /// Fixed leading labels of the advanced motion dropdown. PopulateAdvancedMotionOptions
        /// appends one entry per custom trajectory after them.
        /// </summary>
        private static readonly string[] MotionNames = { "Still", "Policy", "Harmonic Axis", "Harmonic Left–Right", "Harmonic Front–Back", "Lissajous", "Orbit Layers", "Figure Eight", "Glow Stick", "Custom (unsaved)", "Orbit Horizontal · X–Z", "Corkscrew · 3D", "Spherical Lissajous · 3D", "Trefoil Knot · 3D" };
        /// <summary>
        /// Guards RegisterListeners and UnregisterListeners so each runs at most once per
        /// registration.
        /// </summary>
        private bool listenersRegistered;
        /// <summary>
        /// Stays false until the user taps a mode button. Start applies preset 0 without setting
        /// it, so no preset button looks selected at launch and the focused view cannot open yet.
        /// </summary>
        private bool hasSelectedPreset;
        /// <summary>
        /// True while the compact playback view is shown instead of the setup panel. Closing a
        /// panel returns to whichever of the two views this selects.
        /// </summary>
        private bool focusedVisualization;
        private bool spatialPreviewEnabled = true;
        /// <summary>
        /// Re-entrancy flag. While RefreshAdvancedControls is pushing runtime values into the
        /// controls, the advanced change handlers ignore any callbacks so they do not write those
        /// values back.
        /// </summary>
        private bool refreshingAdvancedControls;
        private int selectedPreset;
        private int selectedAdvancedBand;
        /// <summary>
        /// The song list opens on the device library tab by default.
        /// </summary>
        private SongLibraryView songLibraryView = SongLibraryView.Device;
        private int songPage;
        /// <summary>
        /// Processed songs found on the phone, reloaded by ScanPreprocessedSongs.
        /// </summary>
        private readonly List<AndroidPreprocessedSongInfo> processedSongs = new List<AndroidPreprocessedSongInfo>();
        /// <summary>
        /// These three filter lists hold indices into processedSongs, availableSongs and
        /// deviceSongs for the current search, and RefreshSongList rebuilds them on every call.
        /// </summary>
        private readonly List<int> filteredProcessedSongIndices = new List<int>();
        private readonly List<int> filteredCatalogSongIndices = new List<int>();
        private readonly List<AndroidDeviceSongInfo> deviceSongs = new List<AndroidDeviceSongInfo>();
        private readonly List<int> filteredDeviceSongIndices = new List<int>();
        /// <summary>
        /// Maps each visible slot to a song. A value of 0 or more indexes deviceSongs or
        /// processedSongs, depending on the tab. A catalog entry i is stored as -i-1, so catalog 0
        /// becomes -1 and catalog 3 becomes -4. An empty slot holds int.MinValue.
        /// </summary>
        private int[] visibleSongIndices = new int[0];
        private readonly AndroidOnDeviceSongProcessor onDeviceProcessor = new AndroidOnDeviceSongProcessor();
        private readonly List<ProcessingQueueItem> processingQueue = new List<ProcessingQueueItem>();
        /// <summary>
        /// Non-null only while ProcessQueuedSongs is running. It lets SelectRawDeviceSong start at
        /// most one queue runner, and it tells OnDestroy whether the screen settings need
        /// restoring.
        /// </summary>
        private Coroutine processingQueueCoroutine;

        /// <summary>
        /// Preprocessed covers both processed songs and catalog entries, and Device covers the raw
        /// media library.
        /// </summary>
        private enum SongLibraryView { Preprocessed, Device }
        /// <summary>
        /// Lifecycle of a queue item: Queued, then Processing, then Ready or Failed. Failed items
        /// are re-queued when tapped again, and Ready and Failed items stay listed until
        /// ClearFinishedProcessing removes them.
        /// </summary>
        private enum ProcessingQueueState { Queued, Processing, Ready, Failed }

        /// <summary>
        /// One song in the processing list. The key comes from GetDeviceSongKey and identifies the
        /// song across rescans, and progress runs from 0 to 1.
        /// </summary>
        private sealed class ProcessingQueueItem
        {
            public AndroidDeviceSongInfo song;
            public string key = string.Empty;
            public string title = string.Empty;
            public string message = string.Empty;
            public float progress;
            public ProcessingQueueState state;
        }
        /// <summary>
        /// Next unscaled time at which Update may refresh, which limits refreshes to about ten per
        /// second.
        /// </summary>
        private float nextRefreshTime;
        /// <summary>
        /// These two fields hold the sleep timeout and frame rate saved when the queue runner
        /// starts, and both are restored when it ends.
        /// </summary>
        private int previousSleepTimeout;
        private int previousTargetFrameRate;

        private void Start()
        {
            // Start locks portrait orientation and a 60 fps target, then lays out the panels
            // before any data is loaded.
            Screen.orientation = ScreenOrientation.Portrait;
            Application.targetFrameRate = 60;
            ApplyMobileVisualPolish();
            if (spatialMusicController == null)
                spatialMusicController = FindAnyObjectByType<RealSongSpatialMusicDemoController>();

            // The sliders are given their ranges and starting values without raising change
            // events, so no handler runs before listeners exist or the runtime is ready.
            ConfigureSlider(voiceDistanceSlider, 0.12f);
            ConfigureSlider(movementSlider, 0.34f);
            ConfigureSlider(energySlider, 0.52f);
            ConfigureSlider(comfortSlider, 0.78f);
            ConfigureRangeSlider(advancedIntensitySlider, 0.2f, 2f, 1f);
            ConfigureRangeSlider(advancedSpeedSlider, 0f, 2.5f, 1f);
            ConfigureRangeSlider(advancedCenterXSlider, -8f, 8f, 0f);
            ConfigureRangeSlider(advancedCenterYSlider, -8f, 8f, 0f);
            ConfigureRangeSlider(advancedCenterZSlider, -8f, 8f, 0f);
            // Listeners are registered before ApplyPreset. ApplyPreset sets the slider values
            // without notify, so the shape is applied exactly once, through its own call to
            // ApplyShape.
            RegisterListeners();
            // Applies the vocal-focus defaults to the runtime but leaves hasSelectedPreset false,
            // so the user still has to pick a mode.
            ApplyPreset(0);
            SetSpatialPreview(true);
            ShowSetup();
            // The processed library is scanned and the song list and queue panel are drawn once,
            // so the first frames show real content. RefreshProcessingQueueUi also positions the
            // song results for an empty queue.
            ScanPreprocessedSongs();
            RefreshSongList();
            RefreshProcessingQueueUi();
            RefreshPresentation(true);
        }

        private void Update()
        {
            // Uses unscaled time, so the 0.1 s throttle keeps working even if Time.timeScale is 0.
            if (Time.unscaledTime < nextRefreshTime) return;
            nextRefreshTime = Time.unscaledTime + 0.1f;
            // Polls the package picker here because its result arrives outside any UI callback.
            CheckPackagePickerResult();
            RefreshPresentation(false);
            // Advanced controls are refreshed only while their panel is shown, so runtime-side
            // changes such as mute state appear there without a tap.
            if (trajectoryPanel != null && trajectoryPanel.activeInHierarchy)
                RefreshAdvancedControls();
        }

        private void OnDestroy()
        {
            // Asks the processor to stop any song in progress before listeners and UI references
            // go away.
            onDeviceProcessor.Cancel();
            UnregisterListeners();
            // A stopped coroutine skips its finally block.
            if (processingQueueCoroutine != null)
            {
                // The saved values were captured when the queue runner started, so they are
                // restored only if that runner was still active.
                Screen.sleepTimeout = previousSleepTimeout;
                Application.targetFrameRate = previousTargetFrameRate;
            }
        }

        /// <summary>
        /// Entry point for the three mode buttons. Marking a preset as chosen is what allows
        /// TryEnterFocusedVisualization to succeed once a song is loaded.
        /// </summary>
        public void SetPreset(int presetIndex)
        {
            hasSelectedPreset = true;
            ApplyPreset(presetIndex);
            TryEnterFocusedVisualization();
        }

        public void TogglePlay()
        {
            spatialMusicController?.TogglePlayPause();
            // Forced refresh, so the play or pause label updates at once instead of on the next
            // 0.1 s tick.
            RefreshPresentation(true);
        }

        /// <summary>
        /// Sends the flag to the runtime and shows it in the UI. The original-audio button is
        /// highlighted when spatial preview is off, and the spatial button's label reads ON or OFF.
        /// </summary>
        public void SetSpatialPreview(bool enabledValue)
        {
            spatialPreviewEnabled = enabledValue;
            spatialMusicController?.SetSpatialPreviewEnabled(enabledValue);
            SetButtonSelected(originalPreviewButton, !enabledValue);
            SetButtonSelected(spatialPreviewButton, enabledValue);
            SetText(spatialPreviewButton != null ? spatialPreviewButton.GetComponentInChildren<Text>() : null, enabledValue ? "SPATIAL ON" : "SPATIAL OFF");
        }

        public void ToggleSpatialPreview()
        {
            SetSpatialPreview(!spatialPreviewEnabled);
        }

        /// <summary>
        /// The close button is shown only when a focused visualization exists to return to. From
        /// the initial setup screen there is nothing behind the panel to go back to.
        /// </summary>
        public void OpenQuickModes()
        {
            SetActive(songListPanel, false);
            SetActive(trajectoryPanel, false);
            SetActive(focusControlsPanel, false);
            SetActive(setupPanel, true);
            SetActive(closeQuickModesButton?.gameObject, focusedVisualization);
        }

        public void CloseQuickModes()
        {
            // Only the owned compact mode overlay closes from its button; never steal a playing visualization.
            if (!focusedVisualization)
                return;
            SetActive(setupPanel, false);
            SetActive(focusControlsPanel, true);
        }

        /// <summary>
        /// The processed library is rescanned each time the list opens so newly finished or
        /// imported songs appear. On the device tab, opening the list also triggers the permission
        /// check and a device scan.
        /// </summary>
        public void OpenSongList()
        {
            SetActive(setupPanel, false);
            SetActive(focusControlsPanel, false);
            SetActive(trajectoryPanel, false);
            SetActive(songListPanel, true);
            ScanPreprocessedSongs();
            RefreshSongList();
            if (songLibraryView == SongLibraryView.Device)
                RequestAndScanDeviceSongs();
        }

        public void OpenTrajectoryControls()
        {
            SetActive(setupPanel, false);
            SetActive(focusControlsPanel, false);
            SetActive(songListPanel, false);
            SetActive(trajectoryPanel, true);
            RefreshAdvancedControls();
        }

        /// <summary>
        /// Returns to the focused playback view if one was entered, otherwise to setup.
        /// </summary>
        public void CloseActivePanel()
        {
            SetActive(songListPanel, false);
            SetActive(trajectoryPanel, false);
            SetActive(setupPanel, !focusedVisualization);
            SetActive(focusControlsPanel, focusedVisualization);
            SetActive(closeQuickModesButton?.gameObject, false);
        }

        /// <summary>
        /// Decodes the slot through visibleSongIndices. Device entries queue or load the raw song,
        /// processed entries load their stems in a coroutine, and negative values are converted
        /// back to a catalog index.
        /// </summary>
        public void SelectSongSlot(int slotIndex)
        {
            // Rejects slot indices outside the current page array, which can happen if a click
            // arrives after the page shrank.
            if (slotIndex < 0 || visibleSongIndices == null || slotIndex >= visibleSongIndices.Length) return;
            int selection = visibleSongIndices[slotIndex];
            if (songLibraryView == SongLibraryView.Device)
            {
                if (selection >= 0 && selection < deviceSongs.Count)
                    SelectRawDeviceSong(deviceSongs[selection]);
                return;
            }
            if (selection >= 0 && selection < processedSongs.Count)
            {
                StartCoroutine(LoadPreprocessedSong(processedSongs[selection]));
                return;
            }
            // Reverses the -i-1 encoding: -1 gives catalog 0 and -4 gives catalog 3. For
            // int.MinValue, unchecked negation wraps around to int.MaxValue, which the range check
            // below rejects.
            int catalogIndex = -selection - 1;
            if (spatialMusicController?.availableSongs == null || catalogIndex < 0 || catalogIndex >= spatialMusicController.availableSongs.Length) return;
            // Catalog songs are already installed in the runtime, so they are selected directly
            // with no loading step.
            spatialMusicController.SelectSong(catalogIndex);
            RefreshPresentation(true);
            TryEnterFocusedVisualization();
        }

        public void ShowPreprocessedSongs()
        {
            songLibraryView = SongLibraryView.Preprocessed;
            // Switching tabs goes back to the first page, because the old page number belongs to a
            // different list.
            songPage = 0;
            ScanPreprocessedSongs();
            RefreshSongList();
        }

        public void ShowDeviceSongs()
        {
            songLibraryView = SongLibraryView.Device;
            songPage = 0;
            RefreshSongList();
            RequestAndScanDeviceSongs();
        }

        /// <summary>
        /// Opens the platform file picker. The picked file arrives later through
        /// CheckPackagePickerResult, so this only reports that the picker is open or why it failed.
        /// </summary>
        public void ImportPreprocessedPackage()
        {
            if (!AndroidPreprocessedSongLibrary.TryOpenPackagePicker(out string error))
            {
                SetText(deviceSongStatusText, error);
                return;
            }
            SetText(deviceSongStatusText, "Choose a .spatialmusic package made by the Windows htdemucs processor.");
        }

        /// <summary>
        /// Maps the four 0–1 shape sliders onto every component. Comfort scales down speed
        /// (×1→0.68) and intensity (×1→0.78). With the default preset (movement 0.34, energy 0.52,
        /// comfort 0.78): speed = lerp(0.3,2.35,0.34)=0.997 × 0.750 ≈ 0.75, and intensity =
        /// lerp(0.45,2.65,0.52)=1.594 × 0.828 ≈ 1.32.
        /// </summary>
        public void ApplyShape()
        {
            if (spatialMusicController == null) return;
            // The fallbacks apply only when a slider is not assigned. They are not the preset
            // defaults.
            float voiceDistance = GetValue(voiceDistanceSlider, 0.25f);
            float movement = GetValue(movementSlider, 0.45f);
            float energy = GetValue(energySlider, 0.55f);
            float comfort = GetValue(comfortSlider, 0.7f);

            float comfortScale = Mathf.Lerp(1f, 0.68f, comfort);
            float motionSpeed = Mathf.Lerp(0.3f, 2.35f, movement) * comfortScale;
            float intensityScale = Mathf.Lerp(1f, 0.78f, comfort);
            float intensity = Mathf.Lerp(0.45f, 2.65f, energy) * intensityScale;
            RealSongComponentVisual[] visuals = spatialMusicController.componentVisuals ?? Array.Empty<RealSongComponentVisual>();
            // Every component gets the same speed and intensity, which replaces any per-component
            // values set in the advanced panel.
            for (int i = 0; i < visuals.Length; i++)
            {
                spatialMusicController.SetComponentMotionSpeed(i, motionSpeed);
                spatialMusicController.SetComponentLocalIntensity(i, intensity);
            }

            // In the current runtime the first loaded component is the vocal context.
            if (visuals.Length > 0)
                spatialMusicController.SetComponentCustomCenterAxis(0, 2, Mathf.Lerp(0.75f, 4.25f, voiceDistance));

            // The first argument goes from 0.58 to 1.38 with energy, so 0.52 gives 0.996. The
            // third argument is true once comfort reaches 0.55.
            spatialMusicController.SetAuthoringOverrides(Mathf.Lerp(0.58f, 1.38f, energy), 0f, comfort >= 0.55f, true);
            UpdateShapeLabels();
        }

        /// <summary>
        /// Out-of-range indices are clamped, so 5 acts as preset 2 and -1 as preset 0. Each preset
        /// sets the four sliders without notify and selects a rule profile, then applies the shape
        /// once.
        /// </summary>
        private void ApplyPreset(int presetIndex)
        {
            selectedPreset = Mathf.Clamp(presetIndex, 0, 2);
            switch (selectedPreset)
            {
                case 1:
                    SetSlider(voiceDistanceSlider, 0.34f); SetSlider(movementSlider, 0.68f); SetSlider(energySlider, 0.72f); SetSlider(comfortSlider, 0.56f);
                    spatialMusicController?.SetRuleProfile((int)RealSongRuleProfile.GlowStick);
                    break;
                case 2:
                    SetSlider(voiceDistanceSlider, 0.52f); SetSlider(movementSlider, 0.48f); SetSlider(energySlider, 0.5f); SetSlider(comfortSlider, 0.72f);
                    spatialMusicController?.SetRuleProfile((int)RealSongRuleProfile.Immersive);
                    break;
                default:
                    SetSlider(voiceDistanceSlider, 0.12f); SetSlider(movementSlider, 0.34f); SetSlider(energySlider, 0.52f); SetSlider(comfortSlider, 0.78f);
                    spatialMusicController?.SetRuleProfile((int)RealSongRuleProfile.VocalFocus);
                    break;
            }
            ApplyShape();
            UpdatePresetButtons();
        }

        private void TryEnterFocusedVisualization()
        {
            // Both preconditions are needed: a chosen mode and a loaded song. Whichever of
            // SetPreset, SelectSongSlot or LoadPreprocessedSong completes the pair switches the
            // view.
            if (!hasSelectedPreset || spatialMusicController == null || !spatialMusicController.HasLoadedSong) return;
            focusedVisualization = true;
            SetActive(setupPanel, false);
            SetActive(songListPanel, false);
            SetActive(trajectoryPanel, false);
            SetActive(focusControlsPanel, true);
            // Keep the quick-mode controls one button away, but never cover the playback controls.
            SetActive(closeQuickModesButton?.gameObject, false);
        }

        /// <summary>
        /// Resets to the initial setup view and clears the focused flag, so closing panels returns
        /// to setup until a song and mode are both set again.
        /// </summary>
        private void ShowSetup()
        {
            focusedVisualization = false;
            SetActive(setupPanel, true);
            SetActive(focusControlsPanel, false);
            SetActive(songListPanel, false);
            SetActive(trajectoryPanel, false);
            SetActive(closeQuickModesButton?.gameObject, false);
        }

        /// <summary>
        /// Replaces the processed list with a fresh query. The status text is updated only on the
        /// processed tab or on error, so a device-tab status is not overwritten.
        /// </summary>
        private void ScanPreprocessedSongs()
        {
            processedSongs.Clear();
            processedSongs.AddRange(AndroidPreprocessedSongLibrary.Query(out string error));
            if (!string.IsNullOrWhiteSpace(error))
                SetText(deviceSongStatusText, error);
            else if (songLibraryView == SongLibraryView.Preprocessed)
            {
                // The ready count includes the runtime's installed catalog songs as well as
                // processed songs on the phone.
                int total = processedSongs.Count + (spatialMusicController?.availableSongs?.Length ?? 0);
                SetText(deviceSongStatusText, total == 1 ? "1 processed song is ready on this phone." : total + " processed songs are ready on this phone.");
            }
        }

        /// <summary>
        /// The picker result is expected as "STATUS|payload", where an OK payload is the path of
        /// the picked file. For example, "OK|/cache/x" gives status OK and payload /cache/x. A
        /// result with no '|' counts as ERROR with an empty payload and shows the generic failure
        /// message.
        /// </summary>
        private void CheckPackagePickerResult()
        {
            string result = AndroidPreprocessedSongLibrary.ConsumePackagePickerResult();
            // An empty result means the picker has not reported anything yet, which is the usual
            // case on each poll.
            if (string.IsNullOrWhiteSpace(result)) return;
            int separator = result.IndexOf('|');
            string status = separator >= 0 ? result.Substring(0, separator) : "ERROR";
            string payload = separator >= 0 && separator + 1 < result.Length ? result.Substring(separator + 1) : string.Empty;
            if (status == "CANCELLED")
            {
                SetText(deviceSongStatusText, "Package import cancelled.");
                return;
            }
            if (status != "OK")
            {
                SetText(deviceSongStatusText, string.IsNullOrWhiteSpace(payload) ? "The processed-song package could not be opened." : payload);
                return;
            }

            SetText(deviceSongStatusText, "Checking the Windows-processed stems and analysis…");
            bool ok = AndroidPreprocessedSongLibrary.TryImportPackage(payload, out AndroidPreprocessedSongInfo importedSong, out string importError);
            // A failed delete is ignored, so cleanup of the temporary copy never stops the import
            // result from being reported.
            try
            {
                // The temporary copy handed over by the picker is no longer needed after the import attempt.
                if (payload.StartsWith(Application.temporaryCachePath, StringComparison.OrdinalIgnoreCase) && File.Exists(payload))
                    File.Delete(payload);
            }
            catch (Exception) { }

            if (!ok)
            {
                SetText(deviceSongStatusText, importError);
                return;
            }
            // After a successful import the list switches to the processed tab on page 0, so the
            // new song is visible.
            songLibraryView = SongLibraryView.Preprocessed;
            songPage = 0;
            ScanPreprocessedSongs();
            RefreshSongList();
            SetText(deviceSongStatusText, "Imported “" + importedSong.DisplayName + "” with the same htdemucs stems and analysis as Windows.");
        }

        /// <summary>
        /// Goes through three branches: no device library on this platform, permission already
        /// granted (scan now), or ask for permission. When asking, the scan runs later from the
        /// grant callback and the denial callback only updates the status.
        /// </summary>
        public void RequestAndScanDeviceSongs()
        {
            if (!AndroidDeviceSongLibrary.IsAvailable)
            {
                SetText(deviceSongStatusText, "Device music search is available in the Android app.");
                RefreshSongList();
                return;
            }
            if (AndroidDeviceSongLibrary.HasAudioLibraryPermission())
                ScanDeviceSongs();
            else
            {
                SetText(deviceSongStatusText, "Allow music access to search songs stored on this device.");
                AndroidDeviceSongLibrary.RequestAudioLibraryPermission(ScanDeviceSongs, () =>
                {
                    SetText(deviceSongStatusText, "Music access was denied. Tap SCAN DEVICE to ask again.");
                });
            }
        }

        public void PreviousSongPage()
        {
            songPage = Mathf.Max(0, songPage - 1);
            RefreshSongList();
        }

        public void NextSongPage()
        {
            // No upper bound is checked here. RefreshSongList clamps songPage to the last page.
            songPage++;
            RefreshSongList();
        }

        /// <summary>
        /// Queries up to 2000 device songs, replacing the previous results, and returns to page 0.
        /// </summary>
        private void ScanDeviceSongs()
        {
            SetText(deviceSongStatusText, "Searching the device music library…");
            deviceSongs.Clear();
            deviceSongs.AddRange(AndroidDeviceSongLibrary.QueryMusic(2000, out string error));
            songPage = 0;
            if (!string.IsNullOrWhiteSpace(error))
                SetText(deviceSongStatusText, error);
            else
                SetText(deviceSongStatusText, deviceSongs.Count == 1 ? "1 song found on this device." : deviceSongs.Count + " songs found on this device.");
            RefreshSongList();
        }

        /// <summary>
        /// Each keystroke in the search field returns to page 0 and re-filters, because the old
        /// page may not exist in the new result set.
        /// </summary>
        private void DeviceSearchChanged(string unused)
        {
            songPage = 0;
            RefreshSongList();
        }

        /// <summary>
        /// Rebuilds the filter lists for the current tab and query, works out the pages, and fills
        /// each slot button. On the processed tab, processed songs come first, followed by catalog
        /// entries.
        /// </summary>
        private void RefreshSongList()
        {
            int pageSize = songSlotButtons != null ? songSlotButtons.Length : 0;
            // The query is trimmed. A blank query matches every non-null entry.
            string query = songSearchInput != null ? songSearchInput.text.Trim() : string.Empty;
            SetButtonSelected(processedSongsTabButton, songLibraryView == SongLibraryView.Preprocessed);
            SetButtonSelected(deviceSongsTabButton, songLibraryView == SongLibraryView.Device);
            SetActive(importProcessedButton?.gameObject, songLibraryView == SongLibraryView.Preprocessed);
            SetActive(scanDeviceButton?.gameObject, songLibraryView == SongLibraryView.Device);
            filteredProcessedSongIndices.Clear();
            filteredCatalogSongIndices.Clear();
            filteredDeviceSongIndices.Clear();
            int matches;
            if (songLibraryView == SongLibraryView.Device)
            {
                for (int i = 0; i < deviceSongs.Count; i++)
                {
                    AndroidDeviceSongInfo song = deviceSongs[i];
                    if (song == null) continue;
                    if (string.IsNullOrWhiteSpace(query) || ContainsIgnoreCase(song.title, query) || ContainsIgnoreCase(song.artist, query))
                        filteredDeviceSongIndices.Add(i);
                }
                matches = filteredDeviceSongIndices.Count;
            }
            else
            {
                for (int i = 0; i < processedSongs.Count; i++)
                {
                    AndroidPreprocessedSongInfo song = processedSongs[i];
                    if (song == null) continue;
                    if (string.IsNullOrWhiteSpace(query) || ContainsIgnoreCase(song.DisplayName, query))
                        filteredProcessedSongIndices.Add(i);
                }
                RealSongCatalogEntry[] catalog = spatialMusicController?.availableSongs ?? Array.Empty<RealSongCatalogEntry>();
                for (int i = 0; i < catalog.Length; i++)
                {
                    RealSongCatalogEntry entry = catalog[i];
                    // A catalog entry is hidden when a processed song's manifest has the same
                    // songId, compared without case, so a song appears only once.
                    if (processedSongs.Exists(candidate => candidate?.manifest != null && entry != null && string.Equals(candidate.manifest.songId, entry.songId, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if (entry == null) continue;
                    if (string.IsNullOrWhiteSpace(query) || ContainsIgnoreCase(entry.displayName, query)) filteredCatalogSongIndices.Add(i);
                }
                matches = filteredProcessedSongIndices.Count + filteredCatalogSongIndices.Count;
            }
            // Pages round up, with at least one. For example, 7 matches with 5 slots gives
            // ceil(1.4) = 2 pages, and 0 matches still gives 1 page, so the indicator reads "1 /
            // 1".
            int pageCount = pageSize > 0 ? Mathf.Max(1, Mathf.CeilToInt((float)matches / pageSize)) : 1;
            songPage = Mathf.Clamp(songPage, 0, pageCount - 1);
            visibleSongIndices = new int[pageSize];
            for (int i = 0; i < pageSize; i++)
            {
                // Slots with no song stay at int.MinValue, which SelectSongSlot rejects.
                visibleSongIndices[i] = int.MinValue;
                int filteredIndex = songPage * pageSize + i;
                // The filtered index runs across all pages. With 5 slots, slot 2 on page 1 is
                // filtered index 7.
                bool visible = filteredIndex < matches;
                SetActive(songSlotButtons[i] != null ? songSlotButtons[i].gameObject : null, visible);
                if (!visible) continue;
                string label;
                if (songLibraryView == SongLibraryView.Device)
                {
                    int actualIndex = filteredDeviceSongIndices[filteredIndex];
                    AndroidDeviceSongInfo song = deviceSongs[actualIndex];
                    visibleSongIndices[i] = actualIndex;
                    ProcessingQueueItem queued = FindProcessingItem(song);
                    // Any selected song uses the same progress-list path; no modal waiting state.
                    string stateLabel = queued == null ? "RAW · TAP TO PROCESS ON PHONE" : GetDeviceSongQueueLabel(queued);
                    label = song.DisplayLabel + "\n" + FormatDuration(song.durationMilliseconds) + "  ·  " + stateLabel;
                }
                else if (filteredIndex < filteredProcessedSongIndices.Count)
                {
                    int actualIndex = filteredProcessedSongIndices[filteredIndex];
                    AndroidPreprocessedSongInfo song = processedSongs[actualIndex];
                    visibleSongIndices[i] = actualIndex;
                    label = song.DisplayName + "\nON-DEVICE LIBRARY · HTDEMUCS";
                }
                else
                {
                    int catalogFilteredIndex = filteredIndex - filteredProcessedSongIndices.Count;
                    int actualIndex = filteredCatalogSongIndices[catalogFilteredIndex];
                    RealSongCatalogEntry song = spatialMusicController.availableSongs[actualIndex];
                    // Catalog entries are stored as -i-1, so they cannot be confused with
                    // processed indices, which are 0 or more.
                    visibleSongIndices[i] = -actualIndex - 1;
                    label = (song?.displayName ?? "Installed song") + "\nINSTALLED · 4 SEPARATED STEMS";
                }
                if (songSlotLabels != null && i < songSlotLabels.Length)
                    SetText(songSlotLabels[i], label);
            }
            // The empty message text is set even when it is hidden, so it is already correct when
            // it next becomes visible.
            bool empty = matches == 0;
            SetActive(songListEmptyText?.gameObject, empty);
            SetText(songListEmptyText, !string.IsNullOrWhiteSpace(query)
                ? "NO MATCHES\n\nTry another title or artist."
                : songLibraryView == SongLibraryView.Device ? "NO DEVICE SONGS FOUND\n\nTap SCAN THIS PHONE and allow music access." : "NO PROCESSED SONGS\n\nChoose ON THIS PHONE and tap a song to process it here.");
            if (previousSongPageButton != null) previousSongPageButton.interactable = songPage > 0;
            if (nextSongPageButton != null) nextSongPageButton.interactable = songPage + 1 < pageCount;
            SetText(songPageText, (songPage + 1) + " / " + pageCount);
        }

        /// <summary>
        /// Resolves a tapped device song in order: play a processed copy if one exists, otherwise
        /// report an existing Queued, Processing or Ready item, otherwise add it to the queue. A
        /// Failed item is removed first so it can be queued again.
        /// </summary>
        private void SelectRawDeviceSong(AndroidDeviceSongInfo song)
        {
            // A previously processed song stays in the collection and runs without invoking htdemucs.
            string rawName = Path.GetFileNameWithoutExtension(song?.displayName ?? song?.title ?? string.Empty);
            AndroidPreprocessedSongInfo processed = processedSongs.Find(candidate =>
                candidate != null && (string.Equals(candidate.DisplayName, song?.title, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.DisplayName, rawName, StringComparison.OrdinalIgnoreCase)));
            if (processed != null)
            {
                StartCoroutine(LoadPreprocessedSong(processed));
                return;
            }

            // Songs are only processed once the listener chooses them from the music library.
            ProcessingQueueItem queued = FindProcessingItem(song);
            if (queued != null)
            {
                if (queued.state == ProcessingQueueState.Failed) processingQueue.Remove(queued);
                else
                {
                    SetText(deviceSongStatusText, queued.state == ProcessingQueueState.Ready
                        ? "“" + queued.title + "” is ready in READY TO PLAY."
                        : "“" + queued.title + "” is already in the processing list.");
                    return;
                }
            }

            // The new item starts as Queued, with a key that FindProcessingItem later uses to spot
            // repeat taps.
            var item = new ProcessingQueueItem
            {
                song = song,
                key = GetDeviceSongKey(song),
                title = GetDeviceSongTitle(song),
                message = "Waiting for its turn",
                state = ProcessingQueueState.Queued
            };
            processingQueue.Add(item);
            RefreshProcessingQueueUi();
            RefreshSongList();
            SetText(deviceSongStatusText, "Added “" + item.title + "”. Keep searching and adding songs while processing continues.");
            // Only one runner exists at a time. A runner that is already going picks up this item
            // because it searches for the next Queued item on each pass.
            if (processingQueueCoroutine == null)
                processingQueueCoroutine = StartCoroutine(ProcessQueuedSongs());
        }

        /// <summary>
        /// Processes queued items one at a time in list order until none are left. Each item's
        /// state, progress and message are updated through callbacks, and the screen settings are
        /// restored in finally when the loop ends normally.
        /// </summary>
        private IEnumerator ProcessQueuedSongs()
        {
            previousSleepTimeout = Screen.sleepTimeout;
            previousTargetFrameRate = Application.targetFrameRate;
            // Songs may take several minutes. Keep the screen awake and avoid unnecessary
            // throttling while still feeling responsive (30 fps is plenty for this UI).
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Application.targetFrameRate = 30;
            try
            {
                while (true)
                {
                    // Always takes the first Queued item, so songs are processed in the order they
                    // were added, including songs added while another is processing.
                    ProcessingQueueItem item = processingQueue.Find(candidate => candidate.state == ProcessingQueueState.Queued);
                    if (item == null) break;

                    item.state = ProcessingQueueState.Processing;
                    item.progress = 0f;
                    item.message = "Preparing audio";
                    RefreshProcessingQueueUi();
                    RefreshSongList();

                    AndroidPreprocessedSongInfo processed = null;
                    string processingError = string.Empty;
                    // Waits for the processor's coroutine to finish. The callbacks only assign
                    // locals or update the item, and the result is checked after the yield.
                    yield return onDeviceProcessor.Process(item.song,
                        (progress, message) =>
                        {
                            // Progress is clamped to 0–1 so the row slider and the percentage
                            // label stay in range.
                            item.progress = Mathf.Clamp01(progress);
                            item.message = string.IsNullOrWhiteSpace(message) ? "Processing on this phone" : message;
                            RefreshProcessingQueueUi();
                        },
                        result => processed = result,
                        error => processingError = error);

                    // If no result was delivered, the item counts as failed even when no error
                    // text was given.
                    if (processed == null)
                    {
                        item.state = ProcessingQueueState.Failed;
                        item.progress = 1f;
                        item.message = string.IsNullOrWhiteSpace(processingError) ? "Processing did not finish" : processingError;
                    }
                    else
                    {
                        item.state = ProcessingQueueState.Ready;
                        item.progress = 1f;
                        item.message = "Ready to play";
                        // New songs enter the real library before the next queued song begins.
                        ScanPreprocessedSongs();
                    }
                    RefreshProcessingQueueUi();
                    RefreshSongList();
                }
            }
            finally
            {
                Screen.sleepTimeout = previousSleepTimeout;
                Application.targetFrameRate = previousTargetFrameRate;
                processingQueueCoroutine = null;
                RefreshProcessingQueueUi();
            }
        }

        /// <summary>
        /// Removes only Ready and Failed items. Processing and Queued items are left alone, so the
        /// runner keeps its work.
        /// </summary>
        public void ClearFinishedProcessing()
        {
            processingQueue.RemoveAll(item => item.state == ProcessingQueueState.Ready || item.state == ProcessingQueueState.Failed);
            RefreshProcessingQueueUi();
            RefreshSongList();
        }

        /// <summary>
        /// Counts items by state and orders the rows: Processing and Queued items in list order,
        /// then finished items newest first. It then fills as many rows as exist and reports the
        /// overflow in the summary.
        /// </summary>
        private void RefreshProcessingQueueUi()
        {
            int active = 0, waiting = 0, ready = 0, failed = 0;
            List<ProcessingQueueItem> visibleItems = new List<ProcessingQueueItem>();
            for (int i = 0; i < processingQueue.Count; i++)
            {
                ProcessingQueueItem item = processingQueue[i];
                switch (item.state)
                {
                    case ProcessingQueueState.Processing:
                        active++;
                        visibleItems.Add(item);
                        break;
                    case ProcessingQueueState.Queued:
                        waiting++;
                        visibleItems.Add(item);
                        break;
                    case ProcessingQueueState.Ready:
                        ready++;
                        break;
                    case ProcessingQueueState.Failed:
                        failed++;
                        break;
                }
            }

            // Finished states are listed after the active work, newest first.
            for (int i = processingQueue.Count - 1; i >= 0; i--)
            {
                ProcessingQueueItem item = processingQueue[i];
                if (item.state == ProcessingQueueState.Ready || item.state == ProcessingQueueState.Failed)
                    visibleItems.Add(item);
            }

            // The queue panel is shown only while it has items, and the song results are moved
            // down to make room for it.
            SetActive(processingQueuePanel, processingQueue.Count > 0);
            LayoutSongResults(processingQueue.Count > 0);
            string summary = active + " PROCESSING  ·  " + waiting + " WAITING  ·  " + ready + " READY";
            if (failed > 0) summary += "  ·  " + failed + " FAILED";
            SetText(processingQueueSummaryText, summary);
            if (clearFinishedProcessingButton != null)
                clearFinishedProcessingButton.interactable = ready + failed > 0;

            int rowCount = processingRowPanels != null ? processingRowPanels.Length : 0;
            for (int i = 0; i < rowCount; i++)
            {
                bool visible = i < visibleItems.Count;
                SetActive(processingRowPanels[i], visible);
                if (!visible) continue;
                ProcessingQueueItem item = visibleItems[i];
                SetTextAt(processingRowTitleTexts, i, item.title);
                SetTextAt(processingRowStatusTexts, i, GetProcessingStateText(item));
                // Uses SetValueWithoutNotify so that setting the progress value does not fire a
                // slider callback.
                if (processingRowProgressSliders != null && i < processingRowProgressSliders.Length && processingRowProgressSliders[i] != null)
                    processingRowProgressSliders[i].SetValueWithoutNotify(item.progress);
            }
            // For example, 7 rows to show with 5 row panels leaves 2, and the summary gains "+2
            // MORE".
            int hiddenItems = Mathf.Max(0, visibleItems.Count - rowCount);
            if (hiddenItems > 0)
                SetText(processingQueueSummaryText, summary + "  ·  +" + hiddenItems + " MORE");
        }

        /// <summary>
        /// Finds a queue item by identity key with an exact ordinal comparison, so repeat taps on
        /// the same song find its existing item.
        /// </summary>
        private ProcessingQueueItem FindProcessingItem(AndroidDeviceSongInfo song)
        {
            string key = GetDeviceSongKey(song);
            return processingQueue.Find(item => string.Equals(item.key, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Picks the most specific identity available: a positive media id ("media:42"), then the
        /// content URI, then name|size|duration. A null song gives an empty key.
        /// </summary>
        private static string GetDeviceSongKey(AndroidDeviceSongInfo song)
        {
            if (song == null) return string.Empty;
            if (song.mediaId > 0) return "media:" + song.mediaId;
            if (!string.IsNullOrWhiteSpace(song.contentUri)) return "uri:" + song.contentUri;
            return (song.displayName ?? song.title ?? string.Empty) + "|" + song.sizeBytes + "|" + song.durationMilliseconds;
        }

        /// <summary>
        /// Prefers the tag title and falls back to the file name without its extension, or "Device
        /// song" when there is no name.
        /// </summary>
        private static string GetDeviceSongTitle(AndroidDeviceSongInfo song)
        {
            return !string.IsNullOrWhiteSpace(song?.title) ? song.title : Path.GetFileNameWithoutExtension(song?.displayName ?? "Device song");
        }

        private static string GetDeviceSongQueueLabel(ProcessingQueueItem item)
        {
            // A song card always names the same queue state the progress list uses.
            return item.state switch
            {
                ProcessingQueueState.Processing => Mathf.RoundToInt(item.progress * 100f) + "% PROCESSING",
                ProcessingQueueState.Queued => "WAITING IN PROCESSING LIST",
                ProcessingQueueState.Ready => "READY TO PLAY",
                _ => "PROCESSING FAILED · TAP TO RETRY"
            };
        }

        private static string GetProcessingStateText(ProcessingQueueItem item)
        {
            // Same state mapping as the song card, but the Processing and Queued rows also show
            // the item's current message.
            return item.state switch
            {
                ProcessingQueueState.Processing => Mathf.RoundToInt(item.progress * 100f) + "%  ·  " + item.message,
                ProcessingQueueState.Queued => "WAITING  ·  " + item.message,
                ProcessingQueueState.Ready => "100%  ·  READY TO PLAY",
                _ => "FAILED  ·  " + item.message
            };
        }

        private static void SetTextAt(Text[] values, int index, string value)
        {
            if (values != null && index >= 0 && index < values.Length)
                SetText(values[index], value);
        }

        /// <summary>
        /// Moves the song results block down by 384 units while the queue panel is visible. Slots
        /// are stacked 108 units apart, so with the queue shown slot 2 sits at -990 - 216 = -1206.
        /// </summary>
        private void LayoutSongResults(bool queueVisible)
        {
            float resultsLabelY = queueVisible ? -950 : -566;
            float firstSongY = queueVisible ? -990 : -606;
            float pageY = queueVisible ? -1544 : -1160;
            SetAnchoredY(songSearchResultsLabel?.rectTransform, resultsLabelY);
            // The empty message sits 30 units below where the first slot would be.
            SetAnchoredY(songListEmptyText?.rectTransform, firstSongY - 30f);
            if (songSlotButtons != null)
            {
                for (int i = 0; i < songSlotButtons.Length; i++)
                    SetAnchoredY(songSlotButtons[i] != null ? songSlotButtons[i].GetComponent<RectTransform>() : null, firstSongY - i * 108f);
            }
            SetAnchoredY(previousSongPageButton != null ? previousSongPageButton.GetComponent<RectTransform>() : null, pageY);
            SetAnchoredY(songPageText?.rectTransform, pageY);
            SetAnchoredY(nextSongPageButton != null ? nextSongPageButton.GetComponent<RectTransform>() : null, pageY);
        }

        /// <summary>
        /// Changes only the Y of the anchored position and keeps the X set in the scene.
        /// </summary>
        private static void SetAnchoredY(RectTransform rect, float y)
        {
            if (rect != null) rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
        }

        /// <summary>
        /// Loads a processed song's stems, installs them in the runtime as a replacement, re-sends
        /// the spatial preview flag to the new song, and tries to enter the focused view. Both the
        /// load step and the runtime step report their own error text.
        /// </summary>
        private IEnumerator LoadPreprocessedSong(AndroidPreprocessedSongInfo song)
        {
            SetText(deviceSongStatusText, "Loading separated vocals, drums, bass, and instruments for “" + song.DisplayName + "”…");
            RealSongCatalogEntry loadedEntry = null;
            string loadError = string.Empty;
            yield return AndroidPreprocessedSongLibrary.Load(song, entry => loadedEntry = entry, error => loadError = error);
            if (loadedEntry == null)
            {
                SetText(deviceSongStatusText, string.IsNullOrWhiteSpace(loadError) ? "The processed song could not be loaded." : loadError);
                yield break;
            }
            string runtimeError = string.Empty;
            // When the runtime reference is missing, the call is skipped and runtimeError stays
            // empty, so the generic message is shown.
            if (spatialMusicController == null || !spatialMusicController.AddOrReplaceRuntimeSong(loadedEntry, true, out runtimeError))
            {
                SetText(deviceSongStatusText, string.IsNullOrWhiteSpace(runtimeError) ? "The spatial runtime could not select this processed song." : runtimeError);
                yield break;
            }
            // Sends the current preview flag again so the newly installed song starts in the mode
            // the user already picked.
            SetSpatialPreview(spatialPreviewEnabled);
            RefreshAdvancedControls();
            RefreshPresentation(true);
            SetText(deviceSongStatusText, "Loaded the exact htdemucs stems. Select a mode to continue.");
            TryEnterFocusedVisualization();
        }

        public void SelectAdvancedBand(int bandIndex)
        {
            // Clamped to the loaded components. With no components the upper bound becomes 0, and
            // TryGetAdvancedVisual then reports nothing to edit.
            selectedAdvancedBand = Mathf.Clamp(bandIndex, 0, Mathf.Max(0, (spatialMusicController?.componentVisuals?.Length ?? 0) - 1));
            RefreshAdvancedControls();
        }

        public void ToggleAdvancedBandMute()
        {
            if (!TryGetAdvancedVisual(out RealSongComponentVisual visual)) return;
            // Flips the mute state as read from the visual, so the button works as a toggle.
            spatialMusicController.SetComponentMuted(selectedAdvancedBand, !visual.debugMuted);
            RefreshAdvancedControls();
        }

        /// <summary>
        /// Every advanced handler follows the same pattern: ignore callbacks during a refresh or
        /// when no component is selected, send the value for the selected component, then refresh
        /// so the labels show what the runtime accepted.
        /// </summary>
        private void AdvancedMotionChanged(int value)
        {
            if (refreshingAdvancedControls || !TryGetAdvancedVisual(out _)) return;
            spatialMusicController.SetComponentMotionMode(selectedAdvancedBand, value);
            RefreshAdvancedControls();
        }

        private void AdvancedIntensityChanged(float value)
        {
            if (!refreshingAdvancedControls && TryGetAdvancedVisual(out _))
            {
                spatialMusicController.SetComponentLocalIntensity(selectedAdvancedBand, value);
                RefreshAdvancedControls();
            }
        }

        private void AdvancedSpeedChanged(float value)
        {
            if (!refreshingAdvancedControls && TryGetAdvancedVisual(out _))
            {
                spatialMusicController.SetComponentMotionSpeed(selectedAdvancedBand, value);
                RefreshAdvancedControls();
            }
        }

        private void AdvancedSpeedEvolutionChanged(int value)
        {
            if (!refreshingAdvancedControls && TryGetAdvancedVisual(out _))
            {
                spatialMusicController.SetComponentSpeedEvolution(selectedAdvancedBand, value);
                RefreshAdvancedControls();
            }
        }

        private void AdvancedCorrelationChanged(int value)
        {
            if (!refreshingAdvancedControls && TryGetAdvancedVisual(out _))
            {
                spatialMusicController.SetComponentCorrelation(selectedAdvancedBand, value);
                RefreshAdvancedControls();
            }
        }

        private void AdvancedCenterModeChanged(int value)
        {
            if (!refreshingAdvancedControls && TryGetAdvancedVisual(out _))
            {
                spatialMusicController.SetComponentCenterMode(selectedAdvancedBand, value);
                RefreshAdvancedControls();
            }
        }

        /// <summary>
        /// Axis numbers are 0 for X, 1 for Y and 2 for Z, the same convention ApplyShape uses for
        /// voice distance.
        /// </summary>
        private void AdvancedCenterXChanged(float value) { AdvancedCenterChanged(0, value); }
        private void AdvancedCenterYChanged(float value) { AdvancedCenterChanged(1, value); }
        private void AdvancedCenterZChanged(float value) { AdvancedCenterChanged(2, value); }

        private void AdvancedCenterChanged(int axis, float value)
        {
            if (refreshingAdvancedControls || !TryGetAdvancedVisual(out _)) return;
            spatialMusicController.SetComponentCustomCenterAxis(selectedAdvancedBand, axis, value);
            RefreshAdvancedControls();
        }

        /// <summary>
        /// Pushes the selected component's runtime state into every advanced control without
        /// notify. The flag is cleared on both exit paths so later user edits are handled again.
        /// </summary>
        private void RefreshAdvancedControls()
        {
            if (refreshingAdvancedControls) return;
            refreshingAdvancedControls = true;
            int bandCount = spatialMusicController?.componentVisuals?.Length ?? 0;
            selectedAdvancedBand = Mathf.Clamp(selectedAdvancedBand, 0, Mathf.Max(0, bandCount - 1));
            int buttonCount = advancedBandButtons?.Length ?? 0;
            for (int i = 0; i < buttonCount; i++)
            {
                bool active = i < bandCount;
                SetActive(advancedBandButtons[i]?.gameObject, active);
                if (!active) continue;
                // Falls back to a 1-based "CHANNEL n" label when a component has no display name.
                string label = spatialMusicController.componentVisuals[i]?.displayName ?? "CHANNEL " + (i + 1);
                if (advancedBandButtonLabels != null && i < advancedBandButtonLabels.Length)
                    SetText(advancedBandButtonLabels[i], label);
                SetButtonSelected(advancedBandButtons[i], i == selectedAdvancedBand);
            }

            // With no valid component the panel stays visible but every control is disabled.
            if (!TryGetAdvancedVisual(out RealSongComponentVisual visual))
            {
                SetText(advancedBandTitleText, "SELECT A LOADED SEPARATED COMPONENT");
                SetAdvancedInteractable(false);
                refreshingAdvancedControls = false;
                return;
            }

            SetAdvancedInteractable(true);
            string channelName = visual.displayName ?? "CHANNEL";
            SetText(advancedBandTitleText, "EDIT " + channelName.ToUpperInvariant());
            bool muted = visual.debugMuted;
            SetText(advancedMuteButtonText, muted ? "UNMUTE COMPONENT" : "MUTE COMPONENT");
            SetButtonSelected(advancedMuteButton, muted);

            PopulateAdvancedMotionOptions();
            // Built-in motion modes use their enum value as the dropdown index. A Custom mode with
            // an active trajectory is shown at the enum count plus that trajectory's index, which
            // points into the custom entries appended after the built-in labels.
            int baseMotionCount = Enum.GetValues(typeof(RealSongComponentMotionMode)).Length;
            int motionValue = visual.motionMode == RealSongComponentMotionMode.Custom && visual.activeCustomTrajectoryIndex >= 0
                ? baseMotionCount + visual.activeCustomTrajectoryIndex
                : (int)visual.motionMode;
            advancedMotionDropdown?.SetValueWithoutNotify(motionValue);
            advancedIntensitySlider?.SetValueWithoutNotify(visual.localIntensity);
            advancedSpeedSlider?.SetValueWithoutNotify(visual.motionSpeed);
            advancedSpeedEvolutionDropdown?.SetValueWithoutNotify((int)visual.speedEvolution);
            advancedCorrelationDropdown?.SetValueWithoutNotify((int)visual.correlationMode);
            advancedCenterModeDropdown?.SetValueWithoutNotify((int)visual.centerMode);
            advancedCenterXSlider?.SetValueWithoutNotify(visual.customCenterLocalPosition.x);
            advancedCenterYSlider?.SetValueWithoutNotify(visual.customCenterLocalPosition.y);
            advancedCenterZSlider?.SetValueWithoutNotify(visual.customCenterLocalPosition.z);
            SetText(advancedIntensityValueText, visual.localIntensity.ToString("0.00") + "×");
            SetText(advancedSpeedValueText, visual.motionSpeed.ToString("0.00") + "×");
            SetText(advancedCenterXValueText, visual.customCenterLocalPosition.x.ToString("0.0"));
            SetText(advancedCenterYValueText, visual.customCenterLocalPosition.y.ToString("0.0"));
            SetText(advancedCenterZValueText, visual.customCenterLocalPosition.z.ToString("0.0"));
            // The center sliders are editable only in Custom center mode, which overrides the
            // blanket enable set just above.
            bool customCenter = visual.centerMode == RealSongMotionCenterMode.Custom;
            if (advancedCenterXSlider != null) advancedCenterXSlider.interactable = customCenter;
            if (advancedCenterYSlider != null) advancedCenterYSlider.interactable = customCenter;
            if (advancedCenterZSlider != null) advancedCenterZSlider.interactable = customCenter;
            refreshingAdvancedControls = false;
        }

        /// <summary>
        /// Rebuilds the dropdown only when its labels differ. Because this runs on every refresh,
        /// clearing it each time would reset the dropdown every tenth of a second while the panel
        /// is open.
        /// </summary>
        private void PopulateAdvancedMotionOptions()
        {
            if (advancedMotionDropdown == null) return;
            var options = new List<string>(MotionNames);
            RealSongCustomTrajectoryData[] customs = spatialMusicController?.customTrajectoryLibrary ?? Array.Empty<RealSongCustomTrajectoryData>();
            for (int i = 0; i < customs.Length; i++)
                options.Add(customs[i] != null && !string.IsNullOrWhiteSpace(customs[i].name) ? customs[i].name : "Custom " + (i + 1));
            bool changed = advancedMotionDropdown.options.Count != options.Count;
            if (!changed)
            {
                for (int i = 0; i < options.Count; i++)
                {
                    if (!string.Equals(advancedMotionDropdown.options[i].text, options[i], StringComparison.Ordinal)) { changed = true; break; }
                }
            }
            if (changed)
            {
                advancedMotionDropdown.ClearOptions();
                advancedMotionDropdown.AddOptions(options);
            }
        }

        /// <summary>
        /// Fails when the runtime, its component array or the selected index is invalid, or when
        /// the slot holds null. On success the visual is ready for reading.
        /// </summary>
        private bool TryGetAdvancedVisual(out RealSongComponentVisual visual)
        {
            visual = null;
            if (spatialMusicController?.componentVisuals == null || selectedAdvancedBand < 0 || selectedAdvancedBand >= spatialMusicController.componentVisuals.Length) return false;
            visual = spatialMusicController.componentVisuals[selectedAdvancedBand];
            return visual != null;
        }

        private void SetAdvancedInteractable(bool interactable)
        {
            if (advancedMuteButton != null) advancedMuteButton.interactable = interactable;
            if (advancedMotionDropdown != null) advancedMotionDropdown.interactable = interactable;
            if (advancedIntensitySlider != null) advancedIntensitySlider.interactable = interactable;
            if (advancedSpeedSlider != null) advancedSpeedSlider.interactable = interactable;
            if (advancedSpeedEvolutionDropdown != null) advancedSpeedEvolutionDropdown.interactable = interactable;
            if (advancedCorrelationDropdown != null) advancedCorrelationDropdown.interactable = interactable;
            if (advancedCenterModeDropdown != null) advancedCenterModeDropdown.interactable = interactable;
            if (advancedCenterXSlider != null) advancedCenterXSlider.interactable = interactable;
            if (advancedCenterYSlider != null) advancedCenterYSlider.interactable = interactable;
            if (advancedCenterZSlider != null) advancedCenterZSlider.interactable = interactable;
        }

        /// <summary>
        /// Only the lambda listeners need special treatment when removed. Each lambda is a new
        /// delegate, so RemoveListener could not match it, and UnregisterListeners clears those
        /// buttons with RemoveAllListeners instead.
        /// </summary>
        private void RegisterListeners()
        {
            if (listenersRegistered) return;
            playButton?.onClick.AddListener(TogglePlay);
            songInputButton?.onClick.AddListener(OpenSongList);
            modesButton?.onClick.AddListener(OpenQuickModes);
            closeQuickModesButton?.onClick.AddListener(CloseQuickModes);
            songsButton?.onClick.AddListener(OpenSongList);
            processedSongsTabButton?.onClick.AddListener(ShowPreprocessedSongs);
            deviceSongsTabButton?.onClick.AddListener(ShowDeviceSongs);
            importProcessedButton?.onClick.AddListener(ImportPreprocessedPackage);
            scanDeviceButton?.onClick.AddListener(RequestAndScanDeviceSongs);
            clearFinishedProcessingButton?.onClick.AddListener(ClearFinishedProcessing);
            previousSongPageButton?.onClick.AddListener(PreviousSongPage);
            nextSongPageButton?.onClick.AddListener(NextSongPage);
            songSearchInput?.onValueChanged.AddListener(DeviceSearchChanged);
            trajectoryButton?.onClick.AddListener(OpenTrajectoryControls);
            closeSongListButton?.onClick.AddListener(CloseActivePanel);
            closeTrajectoryButton?.onClick.AddListener(CloseActivePanel);
            originalPreviewButton?.onClick.AddListener(() => SetSpatialPreview(false));
            spatialPreviewButton?.onClick.AddListener(ToggleSpatialPreview);
            // The three mode buttons call SetPreset with fixed indices, which ApplyPreset maps to
            // its three presets.
            singerPresetButton?.onClick.AddListener(() => SetPreset(0));
            concertPresetButton?.onClick.AddListener(() => SetPreset(1));
            dreamyPresetButton?.onClick.AddListener(() => SetPreset(2));
            // RefreshPresentation moves this slider without notify, so only user drags trigger a
            // seek.
            playbackProgressSlider?.onValueChanged.AddListener(SeekPlayback);
            // All four shape sliders share one handler, because any change rebuilds the whole
            // shape from all four values.
            voiceDistanceSlider?.onValueChanged.AddListener(ShapeChanged);
            movementSlider?.onValueChanged.AddListener(ShapeChanged);
            energySlider?.onValueChanged.AddListener(ShapeChanged);
            comfortSlider?.onValueChanged.AddListener(ShapeChanged);
            advancedMuteButton?.onClick.AddListener(ToggleAdvancedBandMute);
            advancedMotionDropdown?.onValueChanged.AddListener(AdvancedMotionChanged);
            advancedIntensitySlider?.onValueChanged.AddListener(AdvancedIntensityChanged);
            advancedSpeedSlider?.onValueChanged.AddListener(AdvancedSpeedChanged);
            advancedSpeedEvolutionDropdown?.onValueChanged.AddListener(AdvancedSpeedEvolutionChanged);
            advancedCorrelationDropdown?.onValueChanged.AddListener(AdvancedCorrelationChanged);
            advancedCenterModeDropdown?.onValueChanged.AddListener(AdvancedCenterModeChanged);
            advancedCenterXSlider?.onValueChanged.AddListener(AdvancedCenterXChanged);
            advancedCenterYSlider?.onValueChanged.AddListener(AdvancedCenterYChanged);
            advancedCenterZSlider?.onValueChanged.AddListener(AdvancedCenterZChanged);
            if (advancedBandButtons != null)
            {
                for (int i = 0; i < advancedBandButtons.Length; i++)
                {
                    // The loop variable is copied so each closure keeps its own index instead of
                    // all of them seeing the final value.
                    int bandIndex = i;
                    advancedBandButtons[i]?.onClick.AddListener(() => SelectAdvancedBand(bandIndex));
                }
            }
            if (songSlotButtons != null)
            {
                for (int i = 0; i < songSlotButtons.Length; i++)
                {
                    int slotIndex = i;
                    songSlotButtons[i]?.onClick.AddListener(() => SelectSongSlot(slotIndex));
                }
            }
            listenersRegistered = true;
        }

        /// <summary>
        /// Removes the same listeners RegisterListeners added. Buttons that were given lambdas have
        /// all of their listeners cleared, including any added by other code.
        /// </summary>
        private void UnregisterListeners()
        {
            if (!listenersRegistered) return;
            playButton?.onClick.RemoveListener(TogglePlay);
            songInputButton?.onClick.RemoveListener(OpenSongList);
            modesButton?.onClick.RemoveListener(OpenQuickModes);
            closeQuickModesButton?.onClick.RemoveListener(CloseQuickModes);
            songsButton?.onClick.RemoveListener(OpenSongList);
            processedSongsTabButton?.onClick.RemoveListener(ShowPreprocessedSongs);
            deviceSongsTabButton?.onClick.RemoveListener(ShowDeviceSongs);
            importProcessedButton?.onClick.RemoveListener(ImportPreprocessedPackage);
            scanDeviceButton?.onClick.RemoveListener(RequestAndScanDeviceSongs);
            clearFinishedProcessingButton?.onClick.RemoveListener(ClearFinishedProcessing);
            previousSongPageButton?.onClick.RemoveListener(PreviousSongPage);
            nextSongPageButton?.onClick.RemoveListener(NextSongPage);
            songSearchInput?.onValueChanged.RemoveListener(DeviceSearchChanged);
            trajectoryButton?.onClick.RemoveListener(OpenTrajectoryControls);
            closeSongListButton?.onClick.RemoveListener(CloseActivePanel);
            closeTrajectoryButton?.onClick.RemoveListener(CloseActivePanel);
            originalPreviewButton?.onClick.RemoveAllListeners();
            spatialPreviewButton?.onClick.RemoveListener(ToggleSpatialPreview);
            singerPresetButton?.onClick.RemoveAllListeners();
            concertPresetButton?.onClick.RemoveAllListeners();
            dreamyPresetButton?.onClick.RemoveAllListeners();
            playbackProgressSlider?.onValueChanged.RemoveListener(SeekPlayback);
            voiceDistanceSlider?.onValueChanged.RemoveListener(ShapeChanged);
            movementSlider?.onValueChanged.RemoveListener(ShapeChanged);
            energySlider?.onValueChanged.RemoveListener(ShapeChanged);
            comfortSlider?.onValueChanged.RemoveListener(ShapeChanged);
            advancedMuteButton?.onClick.RemoveListener(ToggleAdvancedBandMute);
            advancedMotionDropdown?.onValueChanged.RemoveListener(AdvancedMotionChanged);
            advancedIntensitySlider?.onValueChanged.RemoveListener(AdvancedIntensityChanged);
            advancedSpeedSlider?.onValueChanged.RemoveListener(AdvancedSpeedChanged);
            advancedSpeedEvolutionDropdown?.onValueChanged.RemoveListener(AdvancedSpeedEvolutionChanged);
            advancedCorrelationDropdown?.onValueChanged.RemoveListener(AdvancedCorrelationChanged);
            advancedCenterModeDropdown?.onValueChanged.RemoveListener(AdvancedCenterModeChanged);
            advancedCenterXSlider?.onValueChanged.RemoveListener(AdvancedCenterXChanged);
            advancedCenterYSlider?.onValueChanged.RemoveListener(AdvancedCenterYChanged);
            advancedCenterZSlider?.onValueChanged.RemoveListener(AdvancedCenterZChanged);
            if (advancedBandButtons != null)
            {
                for (int i = 0; i < advancedBandButtons.Length; i++)
                    advancedBandButtons[i]?.onClick.RemoveAllListeners();
            }
            if (songSlotButtons != null)
            {
                for (int i = 0; i < songSlotButtons.Length; i++)
                    songSlotButtons[i]?.onClick.RemoveAllListeners();
            }
            listenersRegistered = false;
        }

        private void SeekPlayback(float normalizedTime)
        {
            spatialMusicController?.SeekNormalized(normalizedTime);
        }

        private void ShapeChanged(float unused)
        {
            ApplyShape();
        }

        /// <summary>
        /// Redraws playback state every tick. The force flag only affects the placeholder title and
        /// status shown before a song is loaded, so periodic ticks keep any status already on
        /// screen.
        /// </summary>
        private void RefreshPresentation(bool force)
        {
            if (spatialMusicController == null)
            {
                SetText(statusText, "Spatial runtime unavailable");
                return;
            }
            bool hasSong = spatialMusicController.HasLoadedSong;
            if (playButton != null) playButton.interactable = hasSong;
            if (playbackProgressSlider != null)
            {
                playbackProgressSlider.interactable = hasSong;
                // Uses SetValueWithoutNotify so that updating the progress display does not seek
                // playback.
                playbackProgressSlider.SetValueWithoutNotify(spatialMusicController.PlaybackNormalizedTime);
            }
            SetText(playButtonText, spatialMusicController.IsPlaying ? "PAUSE" : "PLAY");
            SetText(periodText, hasSong ? spatialMusicController.currentPeriod.ToUpperInvariant() : "ADD A SONG TO BEGIN");
            SetText(playbackTimeText, FormatTime(spatialMusicController.currentSongTime) + " / " + FormatTime(GetDuration()));
            if (!hasSong)
            {
                if (force || statusText == null || string.IsNullOrWhiteSpace(statusText.text))
                {
                    SetText(songTitleText, "SPATIAL MUSIC");
                    SetText(statusText, "Choose a device song, process it here, then choose a mode.");
                }
            }
            else
            {
                SetText(songTitleText, GetSongName());
                SetText(statusText, hasSelectedPreset
                    ? "Ready — visualization controls will stay out of the way."
                    : "Now choose a spatial mode.");
            }
        }

        /// <summary>
        /// Public so it can be called again after the panels are rebuilt. It changes text by
        /// GameObject name and places buttons at fixed anchored positions, and any element that is
        /// missing is skipped.
        /// </summary>
        public void ApplyMobileVisualPolish()
        {
            // On Android the panels are made solid and the type readable.
            MakePanelOpaque(setupPanel);
            MakePanelOpaque(songListPanel);
            MakePanelOpaque(trajectoryPanel);
            SetMinimumFontSize(setupPanel, 18);
            SetMinimumFontSize(songListPanel, 18);
            SetMinimumFontSize(trajectoryPanel, 18);
            SetMinimumFontSize(focusControlsPanel, 18);
            SetNamedText(setupPanel, "Setup Status", "1. Choose a song from this phone   2. Choose a spatial mode");
            SetNamedText(setupPanel, "Setup Helper", "These choices hide automatically so the visualization stays in focus.");
            SetNamedText(songListPanel, "Song List Title", "MUSIC LIBRARY");
            SetNamedText(songListPanel, "Song List Description", "Pick music from this phone. New songs are separated into vocals, drums, bass, and instruments on-device.");
            SetButtonText(processedSongsTabButton, "READY TO PLAY");
            SetButtonText(deviceSongsTabButton, "ON THIS PHONE");
            SetButtonText(importProcessedButton, "IMPORT BACKUP PACKAGE");
            SetButtonText(scanDeviceButton, "SCAN THIS PHONE");
            SetNamedText(songListPanel, "Song Search Placeholder", "Search title or artist");

            // Keep the playback and navigation buttons together along the bottom rail,
            // with the spatial toggle replacing the separate original-audio button.
            MoveButton(deviceSongsTabButton, 38f, -184f, 466f, 88f);
            MoveButton(processedSongsTabButton, 528f, -184f, 466f, 88f);
            SetButtonColor(importProcessedButton, UnselectedColor);
            // The original-audio button is hidden, so the spatial button alone toggles preview
            // through ToggleSpatialPreview.
            if (originalPreviewButton != null) originalPreviewButton.gameObject.SetActive(false);
            SetButtonText(spatialPreviewButton, "SPATIAL ON");
            MoveButton(playButton, 30f, -67f, 188f, 92f);
            MoveButton(spatialPreviewButton, 232f, -67f, 188f, 92f);
            MoveButton(modesButton, 434f, -67f, 164f, 92f);
            MoveButton(songsButton, 612f, -67f, 164f, 92f);
            MoveButton(trajectoryButton, 790f, -67f, 260f, 92f);
        }

        /// <summary>
        /// Sets only the alpha to 1 and keeps the panel's existing color.
        /// </summary>
        private static void MakePanelOpaque(GameObject panel)
        {
            Image image = panel != null ? panel.GetComponent<Image>() : null;
            if (image == null) return;
            Color color = image.color;
            color.a = 1f;
            image.color = color;
        }

        /// <summary>
        /// Includes inactive children and only raises sizes, so text already larger than the
        /// minimum is left as it is.
        /// </summary>
        private static void SetMinimumFontSize(GameObject root, int size)
        {
            if (root == null) return;
            Text[] texts = root.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
                texts[i].fontSize = Mathf.Max(texts[i].fontSize, size);
        }

        /// <summary>
        /// Sets only the first matching Text, searching inactive children too. A missing name is
        /// silently skipped.
        /// </summary>
        private static void SetNamedText(GameObject root, string objectName, string value)
        {
            if (root == null) return;
            Text[] texts = root.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i].gameObject.name == objectName)
                {
                    texts[i].text = value;
                    return;
                }
            }
        }

        /// <summary>
        /// Sets the anchored position and sizeDelta directly, so the result depends on the anchors
        /// the button already has.
        /// </summary>
        private static void MoveButton(Button button, float x, float y, float width, float height)
        {
            RectTransform rect = button != null ? button.GetComponent<RectTransform>() : null;
            if (rect == null) return;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void SetButtonColor(Button button, Color color)
        {
            Image image = button != null ? button.GetComponent<Image>() : null;
            if (image != null) image.color = color;
        }

        private static void SetButtonText(Button button, string value)
        {
            SetText(button != null ? button.GetComponentInChildren<Text>(true) : null, value);
        }

        /// <summary>
        /// Clamps the runtime's selected index into range, so a stale index still names a song, and
        /// falls back to "SPATIAL MUSIC" when there is no catalog or no name.
        /// </summary>
        private string GetSongName()
        {
            if (spatialMusicController.availableSongs == null || spatialMusicController.availableSongs.Length == 0)
                return "SPATIAL MUSIC";
            int index = Mathf.Clamp(spatialMusicController.selectedSongIndex, 0, spatialMusicController.availableSongs.Length - 1);
            return spatialMusicController.availableSongs[index]?.displayName ?? "SPATIAL MUSIC";
        }

        /// <summary>
        /// Reads the length from the master clip and returns 0 when there is no source or clip, so
        /// the time label then shows "00:00".
        /// </summary>
        private float GetDuration()
        {
            AudioSource source = spatialMusicController.masterAudioSource;
            return source != null && source.clip != null ? source.clip.length : 0f;
        }

        /// <summary>
        /// None of the three buttons is highlighted until a mode has been chosen, even though
        /// preset 0 is active from Start.
        /// </summary>
        private void UpdatePresetButtons()
        {
            SetButtonSelected(singerPresetButton, hasSelectedPreset && selectedPreset == 0);
            SetButtonSelected(concertPresetButton, hasSelectedPreset && selectedPreset == 1);
            SetButtonSelected(dreamyPresetButton, hasSelectedPreset && selectedPreset == 2);
        }

        /// <summary>
        /// The fallbacks match those in ApplyShape, so a missing slider gives the same label the
        /// shape was computed from.
        /// </summary>
        private void UpdateShapeLabels()
        {
            SetFriendlyValue(voiceDistanceValueText, GetValue(voiceDistanceSlider, 0.25f), "NEAR", "BALANCED", "FAR");
            SetFriendlyValue(movementValueText, GetValue(movementSlider, 0.45f), "CALM", "FLOWING", "LIVELY");
            SetFriendlyValue(energyValueText, GetValue(energySlider, 0.55f), "SOFT", "BALANCED", "POWERFUL");
            SetFriendlyValue(comfortValueText, GetValue(comfortSlider, 0.7f), "IMMERSIVE", "BALANCED", "GENTLE");
        }

        private static void ConfigureSlider(Slider slider, float value)
        {
            if (slider == null) return;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            slider.SetValueWithoutNotify(value);
        }

        private static void ConfigureRangeSlider(Slider slider, float minimum, float maximum, float value)
        {
            if (slider == null) return;
            slider.minValue = minimum;
            slider.maxValue = maximum;
            slider.wholeNumbers = false;
            slider.SetValueWithoutNotify(value);
        }

        private static void SetSlider(Slider slider, float value)
        {
            if (slider != null) slider.SetValueWithoutNotify(value);
        }

        private static float GetValue(Slider slider, float fallback)
        {
            return slider != null ? slider.value : fallback;
        }

        private static void SetButtonSelected(Button button, bool selected)
        {
            if (button == null) return;
            Image image = button.targetGraphic as Image;
            if (image != null) image.color = selected ? SelectedColor : UnselectedColor;
            Text label = button.GetComponentInChildren<Text>(true);
            if (label != null) label.color = selected ? UnselectedColor : Color.white;
        }

        /// <summary>
        /// Values below 0.34 get the low word, values above 0.66 the high word, and 0.34 to 0.66
        /// the middle word. The default voice distance of 0.12 reads NEAR.
        /// </summary>
        private static void SetFriendlyValue(Text target, float value, string low, string middle, string high)
        {
            SetText(target, value < 0.34f ? low : value > 0.66f ? high : middle);
        }

        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null) target.SetActive(active);
        }

        /// <summary>
        /// A null or blank value never matches. Callers only call this with a non-blank query.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string query)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Floors to whole seconds and clamps negatives to 0, so 185000 ms gives "03:05". Minutes
        /// are not capped, so 100 minutes or more gives three digits.
        /// </summary>
        private static string FormatDuration(long milliseconds)
        {
            int seconds = Mathf.Max(0, Mathf.FloorToInt(milliseconds / 1000f));
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// Same format as FormatDuration but takes seconds. A fractional value such as 59.9 floors
        /// to "00:59".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            int safe = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return (safe / 60).ToString("00") + ":" + (safe % 60).ToString("00");
        }
    }
}
