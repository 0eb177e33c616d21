/*
 * Drives a beginner front end for the spatial music player: a discovery page where one of three
 * recipes is picked, and a simple listening workspace whose four 0–1 sliders are turned into
 * motion speed, intensity, voice distance and authoring overrides on the
 * RealSongSpatialMusicDemoController. Start resolves the controller and shell, wires the buttons
 * and sliders, applies the default recipe and shows discovery. Recipes and shortcut buttons write
 * slider values without raising events and then call ApplyCurrentShape, so the sliders hold the
 * shape state. Playback, import and saving go through the desktop shell when one is present, and
 * Update repaints playback UI at most ten times a second while the workspace is visible.
 */
using UnityEngine;
using UnityEngine.UI;
using SpatialBehaviorEngine.SpatialMusic;
using SpatialBehaviorEngine.SpatialMusic.Authoring;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>
    /// Values are used as indexes 0–2 into RecipeNames, RecipeDescriptions and RecipePreviewNotes
    /// and by the three recipe buttons, so their order and count must stay in step with those
    /// arrays.
    /// </summary>
    public enum SpatialMusicBeginnerRecipe
    {
        SingerInTheSpotlight,
        GlowStickConcert,
        DreamyOrbit
    }

    /// <summary>
    /// Execution order 110 makes this component's Unity callbacks run after those of scripts with a
    /// lower execution order in the same frame.
    /// </summary>
    [DefaultExecutionOrder(110)]
    public sealed class SpatialMusicDesktopBeginnerExperience : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the SpatialMusicBeginnerRecipe value; its Length is the bound ApplyRecipe
        /// checks and the modulus ApplySurpriseRecipe uses. Entries are English source text passed
        /// to SetLocalizedText, and names also appear in status messages.
        /// </summary>
        private static readonly string[] RecipeNames = new[]
        {
            "Singer in the Spotlight",
            "Glow Stick Concert",
            "Dreamy Orbit"
        };

        /// <summary>
        /// Parallel to RecipeNames; shown both on the discovery page and in the preview panel.
        /// </summary>
        private static readonly string[] RecipeDescriptions = new[]
        {
            "Keep the singer clear and close while the band supports them.",
            "Move every sound together with the pulse of a live concert.",
            "Let the music float around you in smooth, spacious paths."
        };

        /// <summary>
        /// Parallel to RecipeNames; only shown in the preview panel's behavior text.
        /// </summary>
        private static readonly string[] RecipePreviewNotes = new[]
        {
            "The voice stays near the listener while the supporting sounds move gently behind it.",
            "Voice, drums, bass and instruments begin with one smooth, beat-aware glow-stick gesture.",
            "The band traces broad, slow loops while the main melody remains easy to follow."
        };

        [Header("Runtime")]
        public SpatialMusicDesktopAuthoringController desktopShell;
        public RealSongSpatialMusicDemoController spatialMusicController;
        /// <summary>
        /// When null, text falls back to the static SetCurrentText and the uppercase option is not
        /// applied.
        /// </summary>
        public SpatialMusicDesktopLocalization localization;

        [Header("Pages")]
        public GameObject discoveryPage;
        public GameObject listeningWorkspace;
        public GameObject advancedReturnBar;
        public GameObject stageInteractionControls;
        public GameObject currentPeriodBanner;
        /// <summary>
        /// Shown only in advanced mode by SetPageState; the empty default arrays leave nothing to
        /// toggle.
        /// </summary>
        public GameObject[] advancedPrimaryPanels = new GameObject[0];
        /// <summary>
        /// Hidden whenever a non-advanced page is shown, but never switched on by this component.
        /// </summary>
        public GameObject[] technicalOverlayPanels = new GameObject[0];

        [Header("Recipe discovery")]
        public Button singerRecipeButton;
        public Button glowStickRecipeButton;
        public Button dreamyRecipeButton;
        public Button surpriseRecipeButton;
        public Button startCreatingButton;
        public Button discoveryImportButton;
        public Text selectedRecipeText;
        public Text selectedRecipeDescriptionText;
        public Text recipePreviewTitleText;
        public Text recipePreviewDescriptionText;
        public Text recipePreviewBehaviorText;
        public RealSongTrajectoryPreviewGraphic recipePreviewGraphic;

        [Header("Simple workspace")]
        public Dropdown songDropdown;
        public Button workspaceImportButton;
        public Button playButton;
        public Text playButtonText;
        public Button originalPreviewButton;
        public Button spatialPreviewButton;
        public Text previewModeText;
        public Button backToIdeasButton;
        public Button advancedButton;
        public Button returnToSimpleButton;
        public Button bringSingerCloserButton;
        public Button chorusBloomButton;
        public Button drumsDanceButton;
        public Button workspaceSurpriseButton;
        public Button startRecordingButton;
        public Button saveRecordingButton;
        public Slider playbackProgressSlider;
        public Text playbackTimeText;
        public Slider voiceDistanceSlider;
        public Slider movementSlider;
        public Slider energySlider;
        public Slider comfortSlider;
        public Text voiceDistanceValueText;
        public Text movementValueText;
        public Text energyValueText;
        public Text comfortValueText;
        public Text workspaceRecipeText;
        public Text workspaceSongText;
        public Text workspaceStatusText;

        /// <summary>
        /// Index 0 is the default; Start applies it, which also writes its slider defaults.
        /// </summary>
        private SpatialMusicBeginnerRecipe selectedRecipe = SpatialMusicBeginnerRecipe.SingerInTheSpotlight;
        /// <summary>
        /// Mirrors the last SetSpatialPreview call and decides which preview button is highlighted;
        /// Start only paints the buttons from it and does not push it to the controller.
        /// </summary>
        private bool spatialPreviewEnabled = true;
        /// <summary>
        /// Guards RegisterListeners and UnregisterListeners so each runs its body once per pairing.
        /// </summary>
        private bool listenersRegistered;
        /// <summary>
        /// True only while RefreshSongLibrary rebuilds the dropdown, so SelectSong ignores value
        /// changes raised by that rebuild.
        /// </summary>
        private bool updatingSongDropdown;
        /// <summary>
        /// Unscaled time before which Update skips the playback UI refresh.
        /// </summary>
        private float nextPlaybackUiRefresh;

        /// <summary>
        /// Uses activeSelf, so it reports the pages' own flags even when a parent object is
        /// inactive.
        /// </summary>
        public bool IsSimpleExperienceActive =>
            (discoveryPage != null && discoveryPage.activeSelf) ||
            (listeningWorkspace != null && listeningWorkspace.activeSelf);

        /// <summary>
        /// Advanced mode is inferred from the return bar being active, which SetPageState turns on
        /// only for the advanced page.
        /// </summary>
        public bool IsAdvancedMode => advancedReturnBar != null && advancedReturnBar.activeSelf;
        public SpatialMusicBeginnerRecipe SelectedRecipe => selectedRecipe;

        /// <summary>
        /// Order matters: references are resolved before anything reads them, sliders get their 0–1
        /// ranges before recipe defaults are written, and listeners are attached before the first
        /// recipe is applied. ApplyRecipe with the default index writes slider defaults, sets the
        /// rule profile and pushes the shape; the song list is then filled and the discovery page
        /// shown.
        /// </summary>
        private void Start()
        {
            ResolveRuntimeReferences();
            ConfigureControls();
            RegisterListeners();
            ApplyRecipe((int)selectedRecipe);
            RefreshSongLibrary();
            ShowDiscovery();
        }

        /// <summary>
        /// Removes the listeners added in Start so the buttons and sliders no longer call into this
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            UnregisterListeners();
        }

        /// <summary>
        /// Only runs while the workspace is active in the hierarchy. Unscaled time keeps the
        /// refresh going when Time.timeScale changes; with the 0.1 s interval, a frame at 12.34 s
        /// refreshes and the next refresh waits until 12.44 s.
        /// </summary>
        private void Update()
        {
            if (listeningWorkspace == null || !listeningWorkspace.activeInHierarchy)
            {
                return;
            }
            if (Time.unscaledTime < nextPlaybackUiRefresh)
            {
                return;
            }
            nextPlaybackUiRefresh = Time.unscaledTime + 0.1f;
            RefreshPlaybackPresentation();
            // The preview graphic gets a phase of 0.8 per unscaled second, updated only on these
            // throttled frames.
            recipePreviewGraphic?.SetRuntimePhase(Time.unscaledTime * 0.8f);
        }

        /// <summary>
        /// Discovery hides the stage controls and banner; the hint depends on whether a song is
        /// loaded.
        /// </summary>
        public void ShowDiscovery()
        {
            SetPageState(showDiscovery: true, showWorkspace: false, showAdvanced: false);
            SetStatus(
                spatialMusicController != null && spatialMusicController.HasLoadedSong
                    ? "Choose an idea, then listen and shape it."
                    : "Choose an idea now, or add a song first.");
        }

        /// <summary>
        /// Re-reads the song list and re-pushes the slider shape each time the workspace opens, so
        /// the dropdown and controller match the current selection and sliders when the page
        /// appears.
        /// </summary>
        public void ShowListeningWorkspace()
        {
            SetPageState(showDiscovery: false, showWorkspace: true, showAdvanced: false);
            RefreshSongLibrary();
            ApplyCurrentShape();
            SetStatus(
                spatialMusicController != null && spatialMusicController.HasLoadedSong
                    ? "Press Play and shape what you hear."
                    : "Add a song when you are ready to hear your idea.");
        }

        /// <summary>
        /// Only swaps pages; no controller values are reset, so the slider-driven settings stay
        /// applied.
        /// </summary>
        public void ShowAdvanced()
        {
            SetPageState(showDiscovery: false, showWorkspace: false, showAdvanced: true);
            SetStatus("Advanced authoring is open. Your beginner settings are preserved.");
        }

        /// <summary>
        /// Does the same refresh as ShowListeningWorkspace, with a different status line.
        /// </summary>
        public void ReturnToSimpleWorkspace()
        {
            SetPageState(showDiscovery: false, showWorkspace: true, showAdvanced: false);
            RefreshSongLibrary();
            ApplyCurrentShape();
            SetStatus("Back to the simple listening workspace.");
        }

        /// <summary>
        /// Any index outside 0 to RecipeNames.Length - 1, for example -1 or 3, is treated as a
        /// request for a surprise recipe. Otherwise the steps are: store the recipe, silently
        /// overwrite the four sliders with its defaults, switch the controller's rule profile,
        /// refresh labels and preview, then push the new slider values through ApplyCurrentShape.
        /// </summary>
        public void ApplyRecipe(int recipeIndex)
        {
            if (recipeIndex < 0 || recipeIndex >= RecipeNames.Length)
            {
                ApplySurpriseRecipe();
                return;
            }

            selectedRecipe = (SpatialMusicBeginnerRecipe)recipeIndex;
            SetRecipeDefaults(selectedRecipe);
            if (spatialMusicController != null)
            {
                spatialMusicController.SetRuleProfile(GetProfileIndex(selectedRecipe));
            }
            UpdateRecipePresentation();
            ApplyCurrentShape();
            SetStatus("Idea selected: " + RecipeNames[recipeIndex] + ".");
        }

        /// <summary>
        /// Random.Range with int arguments excludes the upper bound, so offset is 1 or 2 and the
        /// next recipe always differs from the current one: from index 0 an offset of 2 gives 2,
        /// and from index 2 an offset of 2 gives (2 + 2) % 3 = 1. The result is always in range, so
        /// the call back into ApplyRecipe cannot loop.
        /// </summary>
        public void ApplySurpriseRecipe()
        {
            var offset = Random.Range(1, RecipeNames.Length);
            var next = ((int)selectedRecipe + offset) % RecipeNames.Length;
            ApplyRecipe(next);
            // Replaces the "Idea selected" status that ApplyRecipe just set.
            SetStatus("Surprise idea: " + RecipeNames[next] + ".");
        }

        /// <summary>
        /// Turns the four 0–1 slider values into controller settings; a missing slider contributes
        /// the same fallback that UpdateShapeLabels uses. Comfort damps both motion and intensity,
        /// and at 0.55 or above also turns on conservative mode.
        /// </summary>
        public void ApplyCurrentShape()
        {
            if (spatialMusicController == null)
            {
                return;
            }

            var distance = GetSliderValue(voiceDistanceSlider, 0.25f);
            var movementValue = GetSliderValue(movementSlider, 0.45f);
            var intensity = GetSliderValue(energySlider, 0.55f);
            var comfort = GetSliderValue(comfortSlider, 0.7f);

            // Comfort 0 leaves motion and intensity unscaled; comfort 1 scales them to 0.68 and
            // 0.78. At the fallback comfort 0.7 the scales are 0.776 and 0.846.
            var summaryMotionScale = Mathf.Lerp(1f, 0.68f, comfort);
            var summaryIntensityScale = Mathf.Lerp(1f, 0.78f, comfort);

            // With the fallback movement 0.45 and comfort 0.7: Lerp(0.3, 2.35, 0.45) = 1.2225,
            // times 0.776 gives about 0.949. Energy 0.55 likewise gives Lerp(0.45, 2.65, 0.55) =
            // 1.66, times 0.846 gives about 1.404 per component.
            var stemMotionSpeed = Mathf.Lerp(0.3f, 2.35f, movementValue) * summaryMotionScale;
            // Every entry of componentVisuals gets the same speed and intensity; the loop bound is
            // the controller's array length.
            for (var i = 0; i < spatialMusicController.componentVisuals.Length; i++)
            {
                spatialMusicController.SetComponentMotionSpeed(i, stemMotionSpeed);
                spatialMusicController.SetComponentLocalIntensity(i, Mathf.Lerp(0.45f, 2.65f, intensity) * summaryIntensityScale);
            }

            // Voice distance only touches component 0, and only if any component exists; 0.25 maps
            // to 0.75 + 3.5 × 0.25 = 1.625, and BringSingerCloser's 0.08 maps to 1.03.
            if (spatialMusicController.componentVisuals.Length > 0)
            {
                spatialMusicController.SetComponentCustomCenterAxis(0, 2, Mathf.Lerp(0.75f, 4.25f, distance));
            }

            // The first argument spans 0.58–1.38 by energy, giving 1.02 at 0.55; the second is
            // always 0 and the main melody is always locked.
            spatialMusicController.SetAuthoringOverrides(
                Mathf.Lerp(0.58f, 1.38f, intensity),
                0f,
                conservativeMode: comfort >= 0.55f,
                lockMainMelody: true);
            UpdateShapeLabels();
        }

        /// <summary>
        /// Reached from the slider callback and from code such as BringSingerCloser; the value is
        /// clamped to 0–1 and written without notify, so the slider does not call back in before
        /// the shape is applied.
        /// </summary>
        public void SetVoiceDistance(float value)
        {
            SetSliderWithoutNotify(voiceDistanceSlider, value);
            ApplyCurrentShape();
        }

        public void SetMovement(float value)
        {
            SetSliderWithoutNotify(movementSlider, value);
            ApplyCurrentShape();
        }

        public void SetEnergy(float value)
        {
            SetSliderWithoutNotify(energySlider, value);
            ApplyCurrentShape();
        }

        public void SetComfort(float value)
        {
            SetSliderWithoutNotify(comfortSlider, value);
            ApplyCurrentShape();
        }

        /// <summary>
        /// Goes through SetVoiceDistance, so the shape and labels update before the status changes;
        /// 0.08 falls below the 0.34 threshold and the label reads Near.
        /// </summary>
        public void BringSingerCloser()
        {
            SetVoiceDistance(0.08f);
            SetStatus("The singer is now close and centered.");
        }

        /// <summary>
        /// Switches the shown recipe to Dreamy Orbit with its Immersive profile but, unlike
        /// ApplyRecipe, writes only movement and energy; voice distance and comfort keep their
        /// current values.
        /// </summary>
        public void MakeChorusBloom()
        {
            selectedRecipe = SpatialMusicBeginnerRecipe.DreamyOrbit;
            if (spatialMusicController != null)
            {
                spatialMusicController.SetRuleProfile((int)RealSongRuleProfile.Immersive);
            }
            SetSliderWithoutNotify(movementSlider, 0.68f);
            SetSliderWithoutNotify(energySlider, 0.78f);
            UpdateRecipePresentation();
            ApplyCurrentShape();
            SetStatus("The immersive profile will open up energetic song sections.");
        }

        /// <summary>
        /// Leaves selectedRecipe and its labels unchanged while switching the profile to
        /// BeatDriven, so the shown recipe and the active profile can differ afterwards.
        /// </summary>
        public void LetDrumsDance()
        {
            if (spatialMusicController != null)
            {
                spatialMusicController.SetRuleProfile((int)RealSongRuleProfile.BeatDriven);
            }
            SetSliderWithoutNotify(movementSlider, 0.78f);
            SetSliderWithoutNotify(energySlider, 0.68f);
            ApplyCurrentShape();
            SetStatus("Drums now lead a livelier rhythmic movement.");
        }

        /// <summary>
        /// Without a desktop shell nothing toggles, but the play label and progress still refresh.
        /// </summary>
        public void TogglePlay()
        {
            desktopShell?.TogglePlay();
            RefreshPlaybackPresentation();
        }

        /// <summary>
        /// Called from the progress slider; RefreshPlaybackPresentation writes that slider back
        /// without notify, so it does not seek again.
        /// </summary>
        public void SeekPlayback(float normalizedTime)
        {
            spatialMusicController?.SeekNormalized(normalizedTime);
            RefreshPlaybackPresentation();
        }

        /// <summary>
        /// Checks the recorder before the song, so a missing recorder is reported even when no song
        /// is loaded. Success is judged by IsRecording after the call.
        /// </summary>
        public void StartSpatialSongRecording()
        {
            var recorder = spatialMusicController != null ? spatialMusicController.performanceRecorder : null;
            if (recorder == null)
            {
                SetStatus("Spatial-song recording is not available.");
                return;
            }
            if (spatialMusicController == null || !spatialMusicController.HasLoadedSong)
            {
                SetStatus("Add and select a song before recording.");
                return;
            }

            recorder.StartRecording();
            SetStatus(
                recorder.IsRecording
                    ? "Recording your spatial changes. Press Save Song when finished."
                    : "The recording could not be started.");
        }

        /// <summary>
        /// With a desktop shell the save is handed to BeginSaveSpatialRecording and this method
        /// sets no status; only without a shell does it stop and save directly, reporting failure
        /// when LastSavedPath is null or empty.
        /// </summary>
        public void SaveSpatialSongRecording()
        {
            var recorder = spatialMusicController != null ? spatialMusicController.performanceRecorder : null;
            if (recorder == null)
            {
                SetStatus("Spatial-song recording is not available.");
                return;
            }
            if (!recorder.IsRecording)
            {
                SetStatus("Press Record Changes before saving a spatial song.");
                return;
            }

            if (desktopShell != null)
            {
                desktopShell.BeginSaveSpatialRecording();
                return;
            }

            recorder.StopAndSaveRecording();
            SetStatus(
                string.IsNullOrEmpty(recorder.LastSavedPath)
                    ? "The spatial song could not be saved."
                    : "Spatial song saved as behavior data:\n" + recorder.LastSavedPath);
        }

        /// <summary>
        /// Ignored during RefreshSongLibrary's rebuild. Otherwise selects on the controller,
        /// rebuilds the dropdown from the controller's list and index, and re-applies the shape for
        /// the new song.
        /// </summary>
        public void SelectSong(int songIndex)
        {
            if (updatingSongDropdown || spatialMusicController == null)
            {
                return;
            }
            spatialMusicController.SelectSong(songIndex);
            RefreshSongLibrary();
            ApplyCurrentShape();
            SetStatus("Selected " + GetCurrentSongName() + ".");
        }

        /// <summary>
        /// The field is updated even with no controller, so the buttons still reflect the choice.
        /// </summary>
        public void SetSpatialPreview(bool enabledValue)
        {
            spatialPreviewEnabled = enabledValue;
            spatialMusicController?.SetSpatialPreviewEnabled(enabledValue);
            UpdatePreviewButtons();
            SetStatus(enabledValue
                ? "Spatial preview: moving headphone audio."
                : "Original preview: centered, non-spatial stems.");
        }

        public void BeginSongImport()
        {
            desktopShell?.BeginImportSong();
        }

        /// <summary>
        /// Rebuilds the dropdown from availableSongs, treating a null array as empty. Null entries
        /// and blank display names become "Song N" with a 1-based N, so the third entry shows "Song
        /// 3".
        /// </summary>
        public void RefreshSongLibrary()
        {
            if (songDropdown == null || spatialMusicController == null)
            {
                return;
            }

            // Set around the option rebuild so SelectSong ignores any value change the rebuild
            // raises.
            updatingSongDropdown = true;
            songDropdown.ClearOptions();
            var songs = spatialMusicController.availableSongs ?? new RealSongCatalogEntry[0];
            var options = new System.Collections.Generic.List<string>();
            for (var i = 0; i < songs.Length; i++)
            {
                var name = songs[i] != null ? songs[i].displayName : "Song " + (i + 1);
                options.Add(string.IsNullOrWhiteSpace(name) ? "Song " + (i + 1) : name);
            }

            // With no songs, a single placeholder option is shown and the dropdown is disabled.
            if (options.Count == 0)
            {
                options.Add("Add a song to begin");
                songDropdown.interactable = false;
                songDropdown.AddOptions(options);
                songDropdown.SetValueWithoutNotify(0);
            }
            else
            {
                songDropdown.interactable = true;
                songDropdown.AddOptions(options);
                // The controller's index is clamped into the list: index 5 with three songs shows
                // entry 2, and -1 shows entry 0.
                songDropdown.SetValueWithoutNotify(Mathf.Clamp(spatialMusicController.selectedSongIndex, 0, options.Count - 1));
            }
            updatingSongDropdown = false;

            // Reads the dropdown's value after the rebuild, so the label matches the shown option,
            // including the placeholder.
            if (workspaceSongText != null)
            {
                SetLocalizedText(workspaceSongText, options.Count > 0
                    ? options[Mathf.Clamp(songDropdown.value, 0, options.Count - 1)]
                    : "No song selected");
            }
            RefreshPlaybackPresentation();
        }

        /// <summary>
        /// Messages are English source text; nothing happens without a status Text.
        /// </summary>
        public void SetStatus(string message)
        {
            if (workspaceStatusText != null)
            {
                SetLocalizedText(workspaceStatusText, message);
            }
        }

        /// <summary>
        /// Prefers the shell's own controller; a scene-wide search for a controller happens only
        /// when no shell was assigned or found. Inspector-assigned references are kept.
        /// </summary>
        private void ResolveRuntimeReferences()
        {
            if (desktopShell == null)
            {
                desktopShell = FindAnyObjectByType<SpatialMusicDesktopAuthoringController>();
            }
            if (spatialMusicController == null)
            {
                spatialMusicController = desktopShell != null
                    ? desktopShell.spatialMusicController
                    : FindAnyObjectByType<RealSongSpatialMusicDemoController>();
            }
        }

        /// <summary>
        /// All sliders get a continuous 0–1 range, which the Lerp mappings and Clamp01 writes
        /// assume; the progress slider matches PlaybackNormalizedTime.
        /// </summary>
        private void ConfigureControls()
        {
            ConfigureSlider(voiceDistanceSlider, 0f, 1f);
            ConfigureSlider(movementSlider, 0f, 1f);
            ConfigureSlider(energySlider, 0f, 1f);
            ConfigureSlider(comfortSlider, 0f, 1f);
            ConfigureSlider(playbackProgressSlider, 0f, 1f);
            UpdateRecipePresentation();
            UpdateShapeLabels();
            UpdatePreviewButtons();
            RefreshPlaybackPresentation();
        }

        /// <summary>
        /// Recipe buttons and the two preview buttons use lambdas; the others bind method groups.
        /// Slider listeners receive the new value, the dropdown listener the new index.
        /// </summary>
        private void RegisterListeners()
        {
            if (listenersRegistered)
            {
                return;
            }

            singerRecipeButton?.onClick.AddListener(() => ApplyRecipe(0));
            glowStickRecipeButton?.onClick.AddListener(() => ApplyRecipe(1));
            dreamyRecipeButton?.onClick.AddListener(() => ApplyRecipe(2));
            surpriseRecipeButton?.onClick.AddListener(ApplySurpriseRecipe);
            startCreatingButton?.onClick.AddListener(ShowListeningWorkspace);
            discoveryImportButton?.onClick.AddListener(BeginSongImport);
            workspaceImportButton?.onClick.AddListener(BeginSongImport);
            playButton?.onClick.AddListener(TogglePlay);
            originalPreviewButton?.onClick.AddListener(() => SetSpatialPreview(false));
            spatialPreviewButton?.onClick.AddListener(() => SetSpatialPreview(true));
            backToIdeasButton?.onClick.AddListener(ShowDiscovery);
            advancedButton?.onClick.AddListener(ShowAdvanced);
            returnToSimpleButton?.onClick.AddListener(ReturnToSimpleWorkspace);
            bringSingerCloserButton?.onClick.AddListener(BringSingerCloser);
            chorusBloomButton?.onClick.AddListener(MakeChorusBloom);
            drumsDanceButton?.onClick.AddListener(LetDrumsDance);
            workspaceSurpriseButton?.onClick.AddListener(ApplySurpriseRecipe);
            startRecordingButton?.onClick.AddListener(StartSpatialSongRecording);
            saveRecordingButton?.onClick.AddListener(SaveSpatialSongRecording);
            songDropdown?.onValueChanged.AddListener(SelectSong);
            playbackProgressSlider?.onValueChanged.AddListener(SeekPlayback);
            voiceDistanceSlider?.onValueChanged.AddListener(SetVoiceDistance);
            movementSlider?.onValueChanged.AddListener(SetMovement);
            energySlider?.onValueChanged.AddListener(SetEnergy);
            comfortSlider?.onValueChanged.AddListener(SetComfort);
            listenersRegistered = true;
        }

        /// <summary>
        /// Method-group listeners are removed one by one, while the lambda-bound buttons are
        /// cleared with RemoveAllListeners, which also drops any other listeners on those buttons.
        /// </summary>
        private void UnregisterListeners()
        {
            if (!listenersRegistered)
            {
                return;
            }

            singerRecipeButton?.onClick.RemoveAllListeners();
            glowStickRecipeButton?.onClick.RemoveAllListeners();
            dreamyRecipeButton?.onClick.RemoveAllListeners();
            surpriseRecipeButton?.onClick.RemoveAllListeners();
            startCreatingButton?.onClick.RemoveListener(ShowListeningWorkspace);
            discoveryImportButton?.onClick.RemoveListener(BeginSongImport);
            workspaceImportButton?.onClick.RemoveListener(BeginSongImport);
            playButton?.onClick.RemoveListener(TogglePlay);
            originalPreviewButton?.onClick.RemoveAllListeners();
            spatialPreviewButton?.onClick.RemoveAllListeners();
            backToIdeasButton?.onClick.RemoveListener(ShowDiscovery);
            advancedButton?.onClick.RemoveListener(ShowAdvanced);
            returnToSimpleButton?.onClick.RemoveListener(ReturnToSimpleWorkspace);
            bringSingerCloserButton?.onClick.RemoveListener(BringSingerCloser);
            chorusBloomButton?.onClick.RemoveListener(MakeChorusBloom);
            drumsDanceButton?.onClick.RemoveListener(LetDrumsDance);
            workspaceSurpriseButton?.onClick.RemoveListener(ApplySurpriseRecipe);
            startRecordingButton?.onClick.RemoveListener(StartSpatialSongRecording);
            saveRecordingButton?.onClick.RemoveListener(SaveSpatialSongRecording);
            songDropdown?.onValueChanged.RemoveListener(SelectSong);
            playbackProgressSlider?.onValueChanged.RemoveListener(SeekPlayback);
            voiceDistanceSlider?.onValueChanged.RemoveListener(SetVoiceDistance);
            movementSlider?.onValueChanged.RemoveListener(SetMovement);
            energySlider?.onValueChanged.RemoveListener(SetEnergy);
            comfortSlider?.onValueChanged.RemoveListener(SetComfort);
            listenersRegistered = false;
        }

        /// <summary>
        /// Callers pass exactly one true page flag. Stage controls and the banner show with either
        /// the workspace or the advanced page; technical overlays are only forced off, never on.
        /// </summary>
        private void SetPageState(bool showDiscovery, bool showWorkspace, bool showAdvanced)
        {
            discoveryPage?.SetActive(showDiscovery);
            listeningWorkspace?.SetActive(showWorkspace);
            advancedReturnBar?.SetActive(showAdvanced);
            stageInteractionControls?.SetActive(showWorkspace || showAdvanced);
            currentPeriodBanner?.SetActive(showWorkspace || showAdvanced);
            SetObjectsActive(advancedPrimaryPanels, showAdvanced);
            if (!showAdvanced)
            {
                SetObjectsActive(technicalOverlayPanels, false);
            }
        }

        /// <summary>
        /// Writes without notify so the four slider callbacks do not each call ApplyCurrentShape;
        /// the caller applies the shape once. SingerInTheSpotlight and any unlisted value get the
        /// near-voice, high-comfort defaults.
        /// </summary>
        private void SetRecipeDefaults(SpatialMusicBeginnerRecipe recipe)
        {
            switch (recipe)
            {
                case SpatialMusicBeginnerRecipe.GlowStickConcert:
                    SetSliderWithoutNotify(voiceDistanceSlider, 0.34f);
                    SetSliderWithoutNotify(movementSlider, 0.62f);
                    SetSliderWithoutNotify(energySlider, 0.68f);
                    SetSliderWithoutNotify(comfortSlider, 0.58f);
                    break;
                case SpatialMusicBeginnerRecipe.DreamyOrbit:
                    SetSliderWithoutNotify(voiceDistanceSlider, 0.52f);
                    SetSliderWithoutNotify(movementSlider, 0.48f);
                    SetSliderWithoutNotify(energySlider, 0.5f);
                    SetSliderWithoutNotify(comfortSlider, 0.72f);
                    break;
                default:
                    SetSliderWithoutNotify(voiceDistanceSlider, 0.12f);
                    SetSliderWithoutNotify(movementSlider, 0.34f);
                    SetSliderWithoutNotify(energySlider, 0.52f);
                    SetSliderWithoutNotify(comfortSlider, 0.78f);
                    break;
            }
        }

        /// <summary>
        /// Relies on selectedRecipe being 0–2, which ApplyRecipe and MakeChorusBloom keep.
        /// </summary>
        private void UpdateRecipePresentation()
        {
            var index = (int)selectedRecipe;
            if (selectedRecipeText != null)
            {
                SetLocalizedText(selectedRecipeText, "Selected: " + RecipeNames[index]);
            }
            if (selectedRecipeDescriptionText != null)
            {
                SetLocalizedText(selectedRecipeDescriptionText, RecipeDescriptions[index]);
            }
            if (workspaceRecipeText != null)
            {
                SetLocalizedText(workspaceRecipeText, RecipeNames[index]);
            }
            if (recipePreviewTitleText != null)
            {
                SetLocalizedText(recipePreviewTitleText, RecipeNames[index], uppercase: true);
            }
            if (recipePreviewDescriptionText != null)
            {
                SetLocalizedText(recipePreviewDescriptionText, RecipeDescriptions[index]);
            }
            if (recipePreviewBehaviorText != null)
            {
                SetLocalizedText(recipePreviewBehaviorText, RecipePreviewNotes[index]);
            }
            if (recipePreviewGraphic != null)
            {
                recipePreviewGraphic.SetPreview(GetRecipePreviewMode(selectedRecipe), 3.2f);
            }
            // Exactly one recipe button is highlighted, matched by index.
            UpdateRecipeButton(singerRecipeButton, index == 0);
            UpdateRecipeButton(glowStickRecipeButton, index == 1);
            UpdateRecipeButton(dreamyRecipeButton, index == 2);
        }

        /// <summary>
        /// Uses the same fallbacks as ApplyCurrentShape, so labels agree with what was applied when
        /// a slider is missing.
        /// </summary>
        private void UpdateShapeLabels()
        {
            SetFriendlyValue(voiceDistanceValueText, GetSliderValue(voiceDistanceSlider, 0.25f), "Near", "Balanced", "Far");
            SetFriendlyValue(movementValueText, GetSliderValue(movementSlider, 0.45f), "Calm", "Flowing", "Lively");
            SetFriendlyValue(energyValueText, GetSliderValue(energySlider, 0.55f), "Soft", "Balanced", "Powerful");
            SetFriendlyValue(comfortValueText, GetSliderValue(comfortSlider, 0.7f), "Immersive", "Balanced", "Gentle");
        }

        /// <summary>
        /// Writes the progress slider without notify so refreshing the display never triggers
        /// SeekPlayback. Duration is 0 when there is no master clip, giving "00:00".
        /// </summary>
        private void RefreshPlaybackPresentation()
        {
            var playing = spatialMusicController != null && spatialMusicController.IsPlaying;
            if (playButtonText != null)
            {
                SetLocalizedText(playButtonText, playing ? "PAUSE" : "PLAY");
            }
            var normalizedTime = spatialMusicController != null ? spatialMusicController.PlaybackNormalizedTime : 0f;
            playbackProgressSlider?.SetValueWithoutNotify(normalizedTime);
            if (playbackTimeText != null)
            {
                var duration = spatialMusicController != null && spatialMusicController.masterAudioSource != null && spatialMusicController.masterAudioSource.clip != null
                    ? spatialMusicController.masterAudioSource.clip.length
                    : 0f;
                var currentTime = spatialMusicController != null ? spatialMusicController.currentSongTime : 0f;
                // Time text is written directly rather than through localization.
                playbackTimeText.text = FormatTime(currentTime) + " / " + FormatTime(duration);
            }
        }

        private void UpdatePreviewButtons()
        {
            SetChoiceButtonSelected(originalPreviewButton, !spatialPreviewEnabled);
            SetChoiceButtonSelected(spatialPreviewButton, spatialPreviewEnabled);
            if (previewModeText != null)
            {
                SetLocalizedText(
                    previewModeText,
                    spatialPreviewEnabled
                        ? "Spatial · moving headphone audio"
                        : "Original · centered stems");
            }
        }

        /// <summary>
        /// Falls back to the word "song" only when the dropdown is missing or has no options.
        /// </summary>
        private string GetCurrentSongName()
        {
            if (songDropdown != null && songDropdown.options.Count > 0)
            {
                return songDropdown.options[Mathf.Clamp(songDropdown.value, 0, songDropdown.options.Count - 1)].text;
            }
            return "song";
        }

        /// <summary>
        /// Singer in the Spotlight and any unlisted value map to VocalFocus; the int cast matches
        /// SetRuleProfile's parameter.
        /// </summary>
        private static int GetProfileIndex(SpatialMusicBeginnerRecipe recipe)
        {
            switch (recipe)
            {
                case SpatialMusicBeginnerRecipe.GlowStickConcert:
                    return (int)RealSongRuleProfile.GlowStick;
                case SpatialMusicBeginnerRecipe.DreamyOrbit:
                    return (int)RealSongRuleProfile.Immersive;
                default:
                    return (int)RealSongRuleProfile.VocalFocus;
            }
        }

        /// <summary>
        /// Singer in the Spotlight and unlisted values preview as HarmonicAxis.
        /// </summary>
        private static RealSongComponentMotionMode GetRecipePreviewMode(SpatialMusicBeginnerRecipe recipe)
        {
            switch (recipe)
            {
                case SpatialMusicBeginnerRecipe.GlowStickConcert:
                    return RealSongComponentMotionMode.GlowStick;
                case SpatialMusicBeginnerRecipe.DreamyOrbit:
                    return RealSongComponentMotionMode.Custom;
                default:
                    return RealSongComponentMotionMode.HarmonicAxis;
            }
        }

        /// <summary>
        /// Truncates to whole seconds and clamps negatives to 0: 125.7 gives 02:05 and -3 gives
        /// 00:00. Minutes are not capped, so 6000 s gives 100:00.
        /// </summary>
        private static string FormatTime(float seconds)
        {
            var totalSeconds = Mathf.Max(0, Mathf.FloorToInt(seconds));
            var minutes = totalSeconds / 60;
            var remainder = totalSeconds % 60;
            return minutes.ToString("00") + ":" + remainder.ToString("00");
        }

        private static void ConfigureSlider(Slider slider, float minimum, float maximum)
        {
            if (slider == null)
            {
                return;
            }
            slider.minValue = minimum;
            slider.maxValue = maximum;
            slider.wholeNumbers = false;
        }

        /// <summary>
        /// The fallback lets the shape and labels work with a slider left unassigned.
        /// </summary>
        private static float GetSliderValue(Slider slider, float fallback)
        {
            return slider != null ? slider.value : fallback;
        }

        /// <summary>
        /// Clamps to 0–1 and writes without raising onValueChanged.
        /// </summary>
        private static void SetSliderWithoutNotify(Slider slider, float value)
        {
            slider?.SetValueWithoutNotify(Mathf.Clamp01(value));
        }

        /// <summary>
        /// Below 0.34 is low, above 0.66 is high, and everything between, including both
        /// boundaries, is middle. Writes through the static SetCurrentText even when a localization
        /// component is assigned.
        /// </summary>
        private static void SetFriendlyValue(Text target, float value, string low, string middle, string high)
        {
            if (target == null)
            {
                return;
            }
            SpatialMusicDesktopLocalization.SetCurrentText(target, value < 0.34f ? low : (value > 0.66f ? high : middle));
        }

        /// <summary>
        /// The uppercase flag only reaches the localization component; the static fallback writes
        /// the English text as given.
        /// </summary>
        private void SetLocalizedText(Text target, string english, bool uppercase = false)
        {
            if (localization != null)
            {
                localization.SetLocalizedText(target, english, uppercase);
                return;
            }
            SpatialMusicDesktopLocalization.SetCurrentText(target, english);
        }

        /// <summary>
        /// Only the normal color marks selection; highlighted and pressed colors are the same for
        /// every recipe button.
        /// </summary>
        private static void UpdateRecipeButton(Button button, bool selected)
        {
            if (button == null)
            {
                return;
            }
            var colors = button.colors;
            colors.normalColor = selected ? new Color(0.38f, 0.22f, 0.68f, 1f) : new Color(0.075f, 0.095f, 0.16f, 1f);
            colors.highlightedColor = new Color(0.32f, 0.2f, 0.58f, 1f);
            colors.pressedColor = new Color(0.52f, 0.32f, 0.84f, 1f);
            button.colors = colors;
        }

        /// <summary>
        /// Only the normal color reflects the choice; the highlighted color is shared by both
        /// preview buttons.
        /// </summary>
        private static void SetChoiceButtonSelected(Button button, bool selected)
        {
            if (button == null)
            {
                return;
            }
            var colors = button.colors;
            colors.normalColor = selected ? new Color(0.14f, 0.48f, 0.7f, 1f) : new Color(0.08f, 0.12f, 0.18f, 1f);
            colors.highlightedColor = new Color(0.18f, 0.58f, 0.78f, 1f);
            button.colors = colors;
        }

        /// <summary>
        /// Null arrays and null elements are skipped.
        /// </summary>
        private static void SetObjectsActive(GameObject[] objects, bool active)
        {
            if (objects == null)
            {
                return;
            }
            for (var i = 0; i < objects.Length; i++)
            {
                objects[i]?.SetActive(active);
            }
        }
    }
}
