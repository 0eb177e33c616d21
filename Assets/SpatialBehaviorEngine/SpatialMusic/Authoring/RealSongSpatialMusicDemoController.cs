/*
 * Plays a processed song as separated stems kept in step by one DSP-clock anchor, and turns the
 * song's parsed analysis plus live spectrum readings into a spatial position for each stem's
 * visual and audio source. Start calls Initialize, which wraps the song list in a catalog,
 * configures the playback session, binds the selected song's stems and analysis, sizes the
 * per-stem runtime arrays and wires the UI. Each Update derives the song time from the DSP clock
 * and calls EvaluateAndApply. That method evaluates musical state per stem, generates and
 * coordinates rule-based behaviors, and then replaces each position with the stem's chosen motion
 * mode around a resolved center. The per-stem arrays (tracks, states, behaviors, appliers) share
 * componentVisuals' indexing, and the UI setters change per-visual settings and re-run
 * EvaluateAndApply so that edits also show while playback is stopped.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    /// <summary>
    /// Playback state lives in two flags: stopped means hasStarted is false, playing means
    /// hasStarted is true and isPaused is false, and paused means both are true. In every state,
    /// currentSongTime holds the position in seconds that the UI, seeking and motion evaluation
    /// read.
    /// </summary>
    [DisallowMultipleComponent]
    public class RealSongSpatialMusicDemoController : MonoBehaviour
    {
        /// <summary>
        /// A song counts as loaded only when the master source has a clip and the analysis parsed.
        /// With an empty catalog, or after ClearBoundSong, this is false, and EvaluateAndApply and
        /// IsPlaying then do nothing or report false.
        /// </summary>
        public bool HasLoadedSong =>
            masterAudioSource != null &&
            masterAudioSource.clip != null &&
            analysis != null;

        /// <summary>
        /// Reports playing only while a song is bound and playback has started without a pause,
        /// which matches the test Update uses before it advances the song clock.
        /// </summary>
        public bool IsPlaying => HasLoadedSong && hasStarted && !isPaused;

        /// <summary>
        /// Ratio of song time to clip length, clamped to 0–1, with a guard against a zero-length
        /// clip. For example, 30 s into a 120 s clip gives 0.25. Without a loaded song it returns
        /// 0.
        /// </summary>
        public float PlaybackNormalizedTime =>
            HasLoadedSong && masterAudioSource.clip.length > 0f
                ? Mathf.Clamp01(currentSongTime / masterAudioSource.clip.length)
                : 0f;

        /// <summary>
        /// If Initialize fails, the component disables itself so Update never runs against a
        /// half-bound song. When playOnStart is off, it still evaluates at time 0 and forces a UI
        /// refresh, so the stems show their starting layout before the first play.
        /// </summary>
        private void Start()
        {
            if (!Initialize())
            {
                enabled = false;
                return;
            }

            if (playOnStart)
            {
                PlaySong();
            }
            else
            {
                EvaluateAndApply(0f);
                RefreshDebugUi(true);
            }
        }

        /// <summary>
        /// Keeps inspector edits inside the ranges the runtime relies on. spectrumSize is snapped
        /// to a power of two because Unity's GetSpectrumData requires one: 700 stays 700 after the
        /// clamp and then becomes 512, its nearest power of two. A changed spectrumSize only takes
        /// effect the next time AllocateRuntimeState sizes the spectrum buffers.
        /// </summary>
        private void OnValidate()
        {
            masterVolume = Mathf.Clamp01(masterVolume);
            sceneRadius = Mathf.Max(1f, sceneRadius);
            spectrumSize = Mathf.ClosestPowerOfTwo(Mathf.Clamp(spectrumSize, 256, 2048));
            energySmoothing = Mathf.Max(0f, energySmoothing);
            debugRefreshInterval = Mathf.Max(0.02f, debugRefreshInterval);
            schedulingLeadTime = Mathf.Clamp(schedulingLeadTime, 0.02f, 0.5f);
        }

        /// <summary>
        /// Stops the scheduled stem sources through the playback session when the component is
        /// disabled. The hasStarted and isPaused flags are left unchanged.
        /// </summary>
        private void OnDisable()
        {
            StopStemSources();
        }

        /// <summary>
        /// Per-frame driver, in this order: billboard the receiver label, keep the rule dropdown in
        /// sync, advance the song clock and evaluate while playing, then run the throttled debug UI
        /// refresh. The first two steps run even while stopped or paused.
        /// </summary>
        private void Update()
        {
            // Before Initialize has succeeded, nothing runs. This also holds while a repeated
            // Initialize call has cleared the flag.
            if (!initialized) return;

            UpdateReceiverPresentation();
            // The receiver label is turned toward the camera before this check, so it keeps facing
            // the camera even when no song is bound.
            if (masterAudioSource == null || masterAudioSource.clip == null) return;

            SyncRuleDropdown();

            if (hasStarted && !isPaused)
            {
                // Song time is read from the DSP clock as the distance from the anchor that
                // ScheduleStemSources stored, rather than by summing frame deltas, so visuals
                // follow the audio clock even when frames drop. Max clamps to 0 while the DSP
                // clock has not yet reached the anchor.
                currentSongTime =
                    Mathf.Max(0f, (float)(AudioSettings.dspTime - playbackAnchorDspTime));

                // Playback ends 10 ms before the clip length. The stems stop and the controller
                // returns to the stopped state at time 0, but it does not re-evaluate, so the
                // visuals hold their last evaluated pose until the next evaluation.
                if (currentSongTime >= masterAudioSource.clip.length - 0.01f)
                {
                    StopStemSources();
                    hasStarted = false;
                    currentSongTime = 0f;
                    masterAudioSource.time = 0f;
                    UpdatePlayPauseLabel();
                }
                else
                {
                    // Motion and visuals are evaluated only on frames where playback is running.
                    // While paused, the scene changes only through the UI setters that call
                    // EvaluateAndApply themselves.
                    EvaluateAndApply(currentSongTime);
                }
            }

            // Non-forced refresh, so the texts are rebuilt at most once per debugRefreshInterval.
            RefreshDebugUi(false);
        }

        /// <summary>
        /// Turns the receiver label to the camera's rotation so its text always faces the viewer.
        /// It does nothing if either reference is missing.
        /// </summary>
        private void UpdateReceiverPresentation()
        {
            if (receiverLabel != null && cachedCamera != null)
            {
                receiverLabel.transform.rotation = cachedCamera.transform.rotation;
            }
        }

        /// <summary>
        /// Can be called more than once. It clears initialized first, so Update skips frames until
        /// setup finishes, and every listener hookup below removes old handlers first. The order
        /// matters: the session is configured before binding, binding allocates the appliers array,
        /// and ConfigureVisuals then reads that array.
        /// </summary>
        public bool Initialize()
        {
            initialized = false;
            // A null song list is replaced with an empty array so the catalog wrapper and the
            // dropdown code can index it without null checks.
            if (availableSongs == null) availableSongs = new RealSongCatalogEntry[0];
            songCatalog = new SerializedSpatialMusicSongCatalog(availableSongs);

            // The master source is required because it carries the reference clip whose length
            // drives seeking, end detection and the time display.
            if (masterAudioSource == null)
            {
                Debug.LogError("Spatial music authoring requires a master AudioSource.", this);
                return false;
            }
            // The session must know the master and the stem sources before BindSelectedSong runs,
            // because binding ends with playbackSession.ValidateSeparatedStems.
            playbackSession.Configure(masterAudioSource, componentVisuals);

            // The stored index is normalized through the catalog before binding, so an index left
            // over from a longer song list does not reach TryGet out of range.
            selectedSongIndex = songCatalog.ClampIndex(selectedSongIndex);
            // A failed bind aborts initialization with the reason logged, and the caller (Start)
            // disables the component.
            if (songCatalog.Count > 0 &&
                !BindSelectedSong(selectedSongIndex, out string bindingReason))
            {
                Debug.LogError(bindingReason, this);
                return false;
            }
            else if (songCatalog.Count == 0)
            {
                // With no songs, any previous binding is cleared and the per-stem arrays are still
                // allocated. The UI and visuals can then be configured against empty-but-sized
                // state, and HasLoadedSong stays false.
                ClearBoundSong();
                AllocateRuntimeState();
            }

            // Visual and UI setup come after binding or allocation because ConfigureVisuals reads
            // appliers and ConfigureUi reads the bound song's title and the visuals' settings.
            ConfigureVisuals();
            ConfigureAudio();
            ConfigureUi();
            // The trajectory editor, the trajectory manager and the performance recorder each
            // receive this controller. The manager also receives the editor, so the editor must be
            // initialized first.
            if (customTrajectoryEditor != null) customTrajectoryEditor.Initialize(this);
            if (customTrajectoryManager != null) customTrajectoryManager.Initialize(this, customTrajectoryEditor);
            if (performanceRecorder != null) performanceRecorder.Initialize(this);

            // The camera and the audio listener are looked up once here. An AudioListener that
            // appears later is not picked up, and the Receiver center mode then falls back to the
            // policy position.
            cachedCamera = Camera.main;
            var listener = FindAnyObjectByType<AudioListener>();
            cachedAudioListener = listener != null ? listener.transform : null;
            initialized = true;
            return true;
        }

        /// <summary>
        /// Dropdown listener for song changes. A failure is logged only when it carries a reason,
        /// and selecting the already loaded song returns early inside TrySelectSong with an empty
        /// reason.
        /// </summary>
        public void SelectSong(int songIndex)
        {
            if (!TrySelectSong(songIndex, false, out string reason) &&
                !string.IsNullOrEmpty(reason))
            {
                Debug.LogError(reason, this);
            }
        }

        /// <summary>
        /// Adds a processed song at runtime, or replaces the entry with the same songId, and can
        /// optionally switch to it. An entry without an id, analysis JSON or at least one stem is
        /// rejected before the song list is touched.
        /// </summary>
        public bool AddOrReplaceRuntimeSong(
            RealSongCatalogEntry entry,
            bool select,
            out string reason)
        {
            if (entry == null ||
                string.IsNullOrWhiteSpace(entry.songId) ||
                entry.analysisJson == null ||
                entry.stems == null ||
                entry.stems.Length == 0)
            {
                reason = "The processed song entry is incomplete.";
                return false;
            }

            // Works on a copy of the song list. A songId compared by ordinal, case-sensitive
            // equality replaces that entry in place, so its index is kept; otherwise the entry is
            // appended and its index is the old count.
            var songs = new System.Collections.Generic.List<RealSongCatalogEntry>(
                availableSongs ?? new RealSongCatalogEntry[0]);
            int existing = songs.FindIndex(candidate =>
                candidate != null &&
                string.Equals(candidate.songId, entry.songId, System.StringComparison.Ordinal));
            if (existing >= 0)
                songs[existing] = entry;
            else
            {
                existing = songs.Count;
                songs.Add(entry);
            }

            // Both the array and the catalog wrapper are rebuilt, and the dropdown is refilled so
            // the new or renamed entry shows even when it is not selected.
            availableSongs = songs.ToArray();
            songCatalog = new SerializedSpatialMusicSongCatalog(availableSongs);
            ConfigureSongDropdown();

            if (!select)
            {
                reason = string.Empty;
                return true;
            }

            // Selection is forced so that replacing the song already at the selected index still
            // rebinds the new clips and analysis, instead of hitting the "already loaded"
            // short-circuit.
            return TrySelectSong(existing, true, out reason);
        }

        /// <summary>
        /// Shared path for dropdown and programmatic selection. It stops playback, binds the song
        /// at the clamped index, reconfigures audio, evaluates at time 0, and resumes playback if
        /// it was running.
        /// </summary>
        private bool TrySelectSong(int songIndex, bool force, out string reason)
        {
            if (songCatalog == null || songCatalog.Count == 0)
            {
                reason = "No processed songs are available. Import a song first.";
                return false;
            }

            int ensuredIndex = songCatalog.ClampIndex(songIndex);
            // Reselecting the current, already loaded song is a no-op that reports success, so a
            // dropdown event for the same item does not restart playback.
            if (!force && initialized && ensuredIndex == selectedSongIndex && HasLoadedSong)
            {
                reason = string.Empty;
                return true;
            }

            // The playing state is captured before stopping because StopStemSources goes through
            // the session and the flags are reset below.
            bool wasPlaying = hasStarted && !isPaused;
            StopStemSources();

            selectedSongIndex = ensuredIndex;
            // On a bind failure the controller is left stopped and the button label is updated.
            // The failure reason is passed back to the caller.
            if (!BindSelectedSong(selectedSongIndex, out reason))
            {
                hasStarted = false;
                isPaused = false;
                UpdatePlayPauseLabel();
                return false;
            }

            // The session is reconfigured with the newly assigned clips before the first
            // evaluation, and the song restarts from 0 rather than from the previous song's
            // position.
            ConfigureAudio();
            currentSongTime = 0f;
            hasStarted = false;
            isPaused = false;
            UpdateSongTitle();
            EvaluateAndApply(0f);
            RefreshDebugUi(true);

            // A song that was playing before the switch starts playing from the beginning of the
            // new one.
            if (wasPlaying)
                PlaySong();

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Loads one catalog entry into the controller: it parses and validates the analysis,
        /// assigns each visual's stem clip by elementId, points the master at the first stem,
        /// validates stems through the session, and then rebuilds the evaluator and the per-stem
        /// arrays.
        /// </summary>
        private bool BindSelectedSong(int songIndex, out string reason)
        {
            if (songCatalog == null ||
                !songCatalog.TryGet(songIndex, out RealSongCatalogEntry entry) ||
                entry.analysisJson == null ||
                string.IsNullOrEmpty(entry.analysisJson.text))
            {
                reason = $"Song catalog entry has no analysis JSON at index {songIndex}.";
                return false;
            }

            analysisJson = entry.analysisJson;
            // Parses with Unity's JsonUtility. ClampValues runs before IsValid so that values
            // outside their ranges are clamped first and do not by themselves fail validation.
            analysis = JsonUtility.FromJson<MusicArrangementAnalysis>(analysisJson.text);
            if (analysis == null)
            {
                reason = $"Could not parse analysis for {entry.displayName}.";
                return false;
            }

            analysis.ClampValues();
            if (!analysis.IsValid(out string analysisReason))
            {
                reason = $"Invalid analysis for {entry.displayName}: {analysisReason}";
                return false;
            }

            // Every visual must find a stem whose id matches its elementId in the entry. The first
            // visual without a stem, or without a stem AudioSource, aborts the bind with its id in
            // the reason.
            for (int stemIndex = 0; stemIndex < componentVisuals.Length; stemIndex++)
            {
                var visual = componentVisuals[stemIndex];
                AudioClip clip = visual != null
                    ? entry.FindStem(visual.elementId)
                    : null;
                if (visual == null || visual.stemAudioSource == null || clip == null)
                {
                    reason = $"Missing separated stem '{(visual != null ? visual.elementId : "unknown")}' for {entry.displayName}.";
                    return false;
                }
                visual.stemAudioSource.clip = clip;
            }

            // The master source takes the first visual's stem clip, so the clip length used for
            // seeking, end detection and the time display is that stem's length.
            masterAudioSource.clip = componentVisuals[0].stemAudioSource.clip;

            if (!ValidateSeparatedStems(out reason))
                return false;

            // A new evaluator is built for the new analysis. The analysis BPM becomes
            // estimatedBpm, which glow-stick timing and the drum-beat fallback read, and the
            // arrays are reallocated so tracks point into the new analysis.
            evaluator = new MusicAnalysisEvaluator(analysis);
            estimatedBpm = analysis.bpm;
            AllocateRuntimeState();
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Button handler. While playing, it captures the exact DSP-derived position and stops,
        /// which is the pause. Otherwise it plays, resuming from currentSongTime.
        /// </summary>
        public void TogglePlayPause()
        {
            if (masterAudioSource == null) return;

            if (hasStarted && !isPaused)
            {
                // Song time is recomputed from the DSP clock at the moment of pausing rather than
                // taken from the last Update, so a resume starts where the audio actually stopped.
                currentSongTime =
                    Mathf.Max(0f, (float)(AudioSettings.dspTime - playbackAnchorDspTime));
                StopStemSources();
                isPaused = true;
            }
            else
            {
                PlaySong();
            }

            UpdatePlayPauseLabel();
        }

        /// <summary>
        /// Starts or resumes scheduled playback of all stems from currentSongTime and updates the
        /// button label.
        /// </summary>
        public void PlaySong()
        {
            if (masterAudioSource == null || masterAudioSource.clip == null) return;

            // A stopped song within 50 ms of its end starts again from 0. For example, 179.97 s in
            // a 180 s clip restarts, while a paused song resumes at its captured time.
            if (!isPaused && currentSongTime >= masterAudioSource.clip.length - 0.05f)
                currentSongTime = 0f;

            ScheduleStemSources(currentSongTime);

            UpdatePlayPauseLabel();
        }

        /// <summary>
        /// Stops, rewinds the master and the song clock, and clears the pause so PlaySong schedules
        /// from 0.
        /// </summary>
        public void RestartSong()
        {
            if (masterAudioSource == null) return;
            StopStemSources();
            masterAudioSource.time = 0f;
            currentSongTime = 0f;
            isPaused = false;
            PlaySong();
        }

        /// <summary>
        /// Dropdown listener and programmatic entry for rule profiles. The index is clamped to the
        /// enum's count, so out-of-range values pick the first or last profile.
        /// </summary>
        public void SetRuleProfile(int profileIndex)
        {
            selectedRule = (RealSongRuleProfile)Mathf.Clamp(
                profileIndex,
                0,
                System.Enum.GetValues(typeof(RealSongRuleProfile)).Length - 1);

            // Updates the dropdown without notifying listeners, because this method is itself the
            // dropdown's listener and a notifying set would call it again.
            if (ruleDropdown != null && ruleDropdown.value != (int)selectedRule)
            {
                ruleDropdown.SetValueWithoutNotify((int)selectedRule);
                RefreshDropdownCaption(ruleDropdown, (int)selectedRule);
            }

            // Applying a profile overwrites every stem's motion settings with the profile
            // defaults, then reapplies spatialization and the description. It evaluates only after
            // Initialize, because the runtime arrays may not exist yet.
            ApplyRuleProfileToComponents();
            ApplyStemSpatialization();
            RefreshRuleDescription();
            if (initialized)
            {
                EvaluateAndApply(currentSongTime);
                RefreshDebugUi(true);
            }
        }

        /// <summary>
        /// Resets each visual to the profile's motion and correlation modes, constant speed 1, no
        /// custom trajectory, and a center mode of Receiver for GlowStick or Policy otherwise.
        /// Per-stem controls are then refreshed to match.
        /// </summary>
        private void ApplyRuleProfileToComponents()
        {
            if (componentVisuals == null) return;
            // The glow-stick phase is computed from the current song time, so all stems start on
            // one shared swing. For example, at 10 s and 120 BPM the frequency is 0.25 Hz, giving
            // 2.5 cycles, which wraps to π.
            float glowStickPhase = Mathf.Repeat(
                currentSongTime * GetGlowStickCycleFrequency(estimatedBpm) * Mathf.PI * 2f,
                Mathf.PI * 2f);

            for (int i = 0; i < componentVisuals.Length; i++)
            {
                var visual = componentVisuals[i];
                if (visual == null) continue;

                visual.motionMode = GetProfileMotionMode(selectedRule, i);
                visual.activeCustomTrajectoryIndex = -1;
                visual.motionSpeed = 1f;
                visual.speedEvolution = RealSongSpeedEvolutionMode.Constant;
                visual.correlationMode = GetProfileCorrelationMode(selectedRule, i);
                visual.centerMode = selectedRule == RealSongRuleProfile.GlowStick
                    ? RealSongMotionCenterMode.Receiver
                    : RealSongMotionCenterMode.Policy;
                // Profiles other than GlowStick spread the stems by 1.173 rad per index, so they
                // do not move in step.
                visual.motionPhase = selectedRule == RealSongRuleProfile.GlowStick
                    ? glowStickPhase
                    : i * 1.173f;
                // Setting the last motion time to now stops AdvanceMotionPhase from treating the
                // next evaluation as a jump and overwriting the phase just assigned.
                visual.lastMotionSongTime = currentSongTime;
                visual.currentSpeedMultiplier = 1f;
                visual.customSpeedWasAutoSelected = false;
                RefreshComponentMotionControls(visual, i);
            }
        }

        /// <summary>
        /// Maps a profile and a stem position to a built-in motion mode. The mapping uses positions
        /// in componentVisuals (0, 1, 2, then 3 and beyond), not element ids, so reordering the
        /// visuals changes which stem gets which motion.
        /// </summary>
        private static RealSongComponentMotionMode GetProfileMotionMode(
            RealSongRuleProfile profile,
            int componentIndex)
        {
            switch (profile)
            {
                // Vocal Focus and Comfortable map the same way: index 0 moves on the harmonic
                // axis, index 3 moves left–right, and the others stay still.
                case RealSongRuleProfile.VocalFocus:
                    if (componentIndex == 3) return RealSongComponentMotionMode.HarmonicLeftRight;
                    if (componentIndex == 0) return RealSongComponentMotionMode.HarmonicAxis;
                    return RealSongComponentMotionMode.Still;
                case RealSongRuleProfile.BeatDriven:
                    if (componentIndex == 0) return RealSongComponentMotionMode.HarmonicAxis;
                    if (componentIndex == 1) return RealSongComponentMotionMode.GlowStick;
                    if (componentIndex == 2) return RealSongComponentMotionMode.HarmonicFrontBack;
                    return RealSongComponentMotionMode.OrbitLayers;
                case RealSongRuleProfile.Immersive:
                    if (componentIndex == 0) return RealSongComponentMotionMode.SphericalLissajous3D;
                    if (componentIndex == 1) return RealSongComponentMotionMode.OrbitHorizontalXZ;
                    if (componentIndex == 2) return RealSongComponentMotionMode.TrefoilKnot3D;
                    return RealSongComponentMotionMode.Corkscrew3D;
                case RealSongRuleProfile.GlowStick:
                    return RealSongComponentMotionMode.GlowStick;
                case RealSongRuleProfile.Comfortable:
                default:
                    if (componentIndex == 3) return RealSongComponentMotionMode.HarmonicLeftRight;
                    if (componentIndex == 0) return RealSongComponentMotionMode.HarmonicAxis;
                    return RealSongComponentMotionMode.Still;
            }
        }

        /// <summary>
        /// Beat Driven and Immersive tie stem 0 to melody, stem 1 to rhythm, stem 2 to the drum
        /// beat, and later stems to rhythm. Every other profile leaves each stem's speed
        /// independent of the music.
        /// </summary>
        private static RealSongMotionCorrelationMode GetProfileCorrelationMode(
            RealSongRuleProfile profile,
            int componentIndex)
        {
            if (profile == RealSongRuleProfile.BeatDriven || profile == RealSongRuleProfile.Immersive)
            {
                switch (componentIndex)
                {
                    case 0: return RealSongMotionCorrelationMode.Melody;
                    case 1: return RealSongMotionCorrelationMode.Rhythm;
                    case 2: return RealSongMotionCorrelationMode.DrumBeat;
                    default: return RealSongMotionCorrelationMode.Rhythm;
                }
            }

            return RealSongMotionCorrelationMode.Independent;
        }

        /// <summary>
        /// Pushes a visual's current settings into its dropdowns, sliders and labels without
        /// notifying listeners, so setting them programmatically does not call the per-stem setters
        /// again.
        /// </summary>
        private void RefreshComponentMotionControls(RealSongComponentVisual visual, int componentIndex)
        {
            int trajectoryIndex = GetTrajectoryDropdownIndex(visual);
            if (visual.motionModeDropdown != null)
            {
                visual.motionModeDropdown.SetValueWithoutNotify(trajectoryIndex);
                RefreshDropdownCaption(visual.motionModeDropdown, trajectoryIndex);
            }
            if (visual.motionSpeedSlider != null) visual.motionSpeedSlider.SetValueWithoutNotify(visual.motionSpeed);
            UpdateMotionSpeedText(visual);
            if (visual.speedEvolutionDropdown != null)
            {
                visual.speedEvolutionDropdown.SetValueWithoutNotify((int)visual.speedEvolution);
                RefreshDropdownCaption(visual.speedEvolutionDropdown, (int)visual.speedEvolution);
            }
            if (visual.correlationDropdown != null)
            {
                visual.correlationDropdown.SetValueWithoutNotify((int)visual.correlationMode);
                RefreshDropdownCaption(visual.correlationDropdown, (int)visual.correlationMode);
            }
            if (visual.centerModeDropdown != null)
            {
                visual.centerModeDropdown.SetValueWithoutNotify((int)visual.centerMode);
                RefreshDropdownCaption(visual.centerModeDropdown, (int)visual.centerMode);
            }
            UpdateCenterSliderInteractivity(visual);
            RefreshTrajectorySelectionText(visual);
            RefreshTrajectoryPreview(visual, componentIndex);
        }

        /// <summary>
        /// Turns on full authoring control: intensity, randomness and conservative mode replace the
        /// profile's values in ConfigureRuleContext. Intensity is clamped to 0–2 and randomness to
        /// 0–0.25, so for example a randomness of 0.4 is stored as 0.25.
        /// </summary>
        public void SetAuthoringOverrides(
            float globalIntensity,
            float randomness,
            bool conservativeMode,
            bool lockMainMelody)
        {
            authoringOverridesEnabled = true;
            authoringProfileValuesEnabled = true;
            authoringRandomnessEnabled = true;
            authoringGlobalIntensity = Mathf.Clamp(globalIntensity, 0f, 2f);
            authoringRandomness = Mathf.Clamp(randomness, 0f, 0.25f);
            authoringConservativeMode = conservativeMode;
            authoringLockMainMelody = lockMainMelody;
            if (initialized)
            {
                EvaluateAndApply(currentSongTime);
                RefreshDebugUi(true);
            }
        }

        /// <summary>
        /// Authoring control limited to the melody lock. Profile intensity and randomness stay in
        /// effect because those two flags are turned off.
        /// </summary>
        public void SetAuthoringDetailOverrides(bool lockMainMelody)
        {
            authoringOverridesEnabled = true;
            authoringProfileValuesEnabled = false;
            authoringRandomnessEnabled = false;
            authoringLockMainMelody = lockMainMelody;
            if (initialized)
            {
                EvaluateAndApply(currentSongTime);
                RefreshDebugUi(true);
            }
        }

        /// <summary>
        /// Switches between the session's spatialization and flat 2D playback, applied at once to
        /// every stem source.
        /// </summary>
        public void SetSpatialPreviewEnabled(bool enabledValue)
        {
            spatialPreviewEnabled = enabledValue;
            ApplyStemSpatialization();
        }

        /// <summary>
        /// Mutes or unmutes one stem source and records the state for the status texts. An index
        /// out of range or a null visual is ignored.
        /// </summary>
        public void SetComponentMuted(int componentIndex, bool muted)
        {
            if (componentVisuals == null ||
                componentIndex < 0 ||
                componentIndex >= componentVisuals.Length)
            {
                return;
            }

            var visual = componentVisuals[componentIndex];
            if (visual == null) return;

            visual.debugMuted = muted;
            if (visual.stemAudioSource != null)
                visual.stemAudioSource.mute = muted;

            // The toggle is updated without notify to avoid calling this method again when the
            // call did not come from the toggle itself.
            if (visual.muteToggle != null && visual.muteToggle.isOn != muted)
                visual.muteToggle.SetIsOnWithoutNotify(muted);

            RefreshDebugUi(true);
        }

        /// <summary>
        /// Handles the combined trajectory dropdown. Indices below the enum's count select built-in
        /// modes, and higher indices select a saved custom trajectory, which also switches speed
        /// evolution to the custom V–T curve.
        /// </summary>
        public void SetComponentMotionMode(int componentIndex, int modeIndex)
        {
            if (componentVisuals == null ||
                componentIndex < 0 ||
                componentIndex >= componentVisuals.Length)
            {
                return;
            }

            var visual = componentVisuals[componentIndex];
            if (visual == null) return;

            // With a 14-value enum, dropdown index 15 selects custom trajectory 1. An index past
            // the end of the library is ignored without changing anything.
            int builtInModeCount = System.Enum.GetValues(typeof(RealSongComponentMotionMode)).Length;
            if (modeIndex >= builtInModeCount)
            {
                int customIndex = modeIndex - builtInModeCount;
                if (customTrajectoryLibrary == null ||
                    customIndex < 0 ||
                    customIndex >= customTrajectoryLibrary.Length)
                {
                    return;
                }

                visual.activeCustomTrajectoryIndex = customIndex;
                visual.customTrajectory = customTrajectoryLibrary[customIndex];
                visual.motionMode = RealSongComponentMotionMode.Custom;
                visual.speedEvolution = RealSongSpeedEvolutionMode.CustomVT;
                // Records that CustomVT was chosen automatically, so that picking a built-in mode
                // later can switch speed evolution back to Constant.
                visual.customSpeedWasAutoSelected = true;
                if (visual.speedEvolutionDropdown != null)
                {
                    visual.speedEvolutionDropdown.SetValueWithoutNotify((int)visual.speedEvolution);
                    RefreshDropdownCaption(visual.speedEvolutionDropdown, (int)visual.speedEvolution);
                }
            }
            else
            {
                // Built-in index clamped to the enum's range. Choosing the built-in Custom entry
                // keeps whatever customTrajectory the visual already holds.
                visual.motionMode = (RealSongComponentMotionMode)Mathf.Clamp(modeIndex, 0, builtInModeCount - 1);
                visual.activeCustomTrajectoryIndex = -1;
                if (visual.motionMode != RealSongComponentMotionMode.Custom)
                {
                    // Only a CustomVT setting chosen automatically is reverted. A CustomVT the
                    // user chose in the speed evolution dropdown is kept.
                    if (visual.customSpeedWasAutoSelected &&
                        visual.speedEvolution == RealSongSpeedEvolutionMode.CustomVT)
                    {
                        visual.speedEvolution = RealSongSpeedEvolutionMode.Constant;
                    }
                    visual.customSpeedWasAutoSelected = false;
                }
            }
            // The dropdown is rewritten only when it differs from the value just applied, to avoid
            // redundant UI updates. The caption is always refreshed.
            int dropdownIndex = GetTrajectoryDropdownIndex(visual);
            if (visual.motionModeDropdown != null && visual.motionModeDropdown.value != dropdownIndex)
                visual.motionModeDropdown.SetValueWithoutNotify(dropdownIndex);
            RefreshDropdownCaption(visual.motionModeDropdown, dropdownIndex);
            RefreshTrajectorySelectionText(visual);
            RefreshTrajectoryPreview(visual, componentIndex);
            EvaluateAndApply(currentSongTime);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// Sets a stem's intensity clamped to 0–4 and reapplies spatialization and evaluation. The
        /// same value also scales the stem's share of global intensity and the amplitude of its
        /// custom motion.
        /// </summary>
        public void SetComponentLocalIntensity(int componentIndex, float intensity)
        {
            if (componentVisuals == null ||
                componentIndex < 0 ||
                componentIndex >= componentVisuals.Length)
            {
                return;
            }

            var visual = componentVisuals[componentIndex];
            if (visual == null) return;

            visual.localIntensity = Mathf.Clamp(intensity, 0f, 4f);
            if (visual.localIntensitySlider != null &&
                !Mathf.Approximately(visual.localIntensitySlider.value, visual.localIntensity))
            {
                visual.localIntensitySlider.SetValueWithoutNotify(visual.localIntensity);
            }
            UpdateLocalIntensityText(visual);
            RefreshTrajectoryPreview(visual, componentIndex);
            ApplyStemSpatialization();
            EvaluateAndApply(currentSongTime);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// Speed is clamped to 0–4 and stored without re-evaluating. It takes effect the next time
        /// AdvanceMotionPhase advances the phase.
        /// </summary>
        public void SetComponentMotionSpeed(int componentIndex, float speed)
        {
            if (!TryGetComponentVisual(componentIndex, out var visual)) return;
            visual.motionSpeed = Mathf.Clamp(speed, 0f, 4f);
            if (visual.motionSpeedSlider != null &&
                !Mathf.Approximately(visual.motionSpeedSlider.value, visual.motionSpeed))
            {
                visual.motionSpeedSlider.SetValueWithoutNotify(visual.motionSpeed);
            }
            UpdateMotionSpeedText(visual);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// A speed evolution chosen by hand clears the auto-selected flag, so a later switch away
        /// from a custom trajectory keeps this choice.
        /// </summary>
        public void SetComponentSpeedEvolution(int componentIndex, int modeIndex)
        {
            if (!TryGetComponentVisual(componentIndex, out var visual)) return;
            visual.speedEvolution = (RealSongSpeedEvolutionMode)Mathf.Clamp(
                modeIndex,
                0,
                System.Enum.GetValues(typeof(RealSongSpeedEvolutionMode)).Length - 1);
            visual.customSpeedWasAutoSelected = false;
            if (visual.speedEvolutionDropdown != null &&
                visual.speedEvolutionDropdown.value != (int)visual.speedEvolution)
            {
                visual.speedEvolutionDropdown.SetValueWithoutNotify((int)visual.speedEvolution);
            }
            RefreshDropdownCaption(visual.speedEvolutionDropdown, (int)visual.speedEvolution);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// Sets how the stem's speed follows the music: melody, drum beat, rhythm or none. It is
        /// read on the next phase advance.
        /// </summary>
        public void SetComponentCorrelation(int componentIndex, int modeIndex)
        {
            if (!TryGetComponentVisual(componentIndex, out var visual)) return;
            visual.correlationMode = (RealSongMotionCorrelationMode)Mathf.Clamp(
                modeIndex,
                0,
                System.Enum.GetValues(typeof(RealSongMotionCorrelationMode)).Length - 1);
            if (visual.correlationDropdown != null &&
                visual.correlationDropdown.value != (int)visual.correlationMode)
            {
                visual.correlationDropdown.SetValueWithoutNotify((int)visual.correlationMode);
            }
            RefreshDropdownCaption(visual.correlationDropdown, (int)visual.correlationMode);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// Changing the center mode re-enables or disables the custom center sliders and
        /// re-evaluates so the new center takes effect immediately.
        /// </summary>
        public void SetComponentCenterMode(int componentIndex, int modeIndex)
        {
            if (!TryGetComponentVisual(componentIndex, out var visual)) return;
            visual.centerMode = (RealSongMotionCenterMode)Mathf.Clamp(
                modeIndex,
                0,
                System.Enum.GetValues(typeof(RealSongMotionCenterMode)).Length - 1);
            if (visual.centerModeDropdown != null)
            {
                visual.centerModeDropdown.SetValueWithoutNotify((int)visual.centerMode);
                RefreshDropdownCaption(visual.centerModeDropdown, (int)visual.centerMode);
            }
            UpdateCenterSliderInteractivity(visual);
            EvaluateAndApply(currentSongTime);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// Axis 0 writes x, axis 1 writes y, and any other value writes z. Moving a center slider
        /// also switches the stem to the Custom center mode.
        /// </summary>
        public void SetComponentCustomCenterAxis(int componentIndex, int axis, float value)
        {
            if (!TryGetComponentVisual(componentIndex, out var visual)) return;
            Vector3 center = visual.customCenterLocalPosition;
            if (axis == 0) center.x = value;
            else if (axis == 1) center.y = value;
            else center.z = value;
            visual.customCenterLocalPosition = center;
            visual.centerMode = RealSongMotionCenterMode.Custom;
            if (visual.centerModeDropdown != null)
            {
                visual.centerModeDropdown.SetValueWithoutNotify((int)visual.centerMode);
                RefreshDropdownCaption(visual.centerModeDropdown, (int)visual.centerMode);
            }
            UpdateCenterSliderInteractivity(visual);
            EvaluateAndApply(currentSongTime);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// Saves a trajectory into the library and returns its index, or -1 for null data. A blank
        /// name becomes "Custom N" with N one past the current count, so with two saved
        /// trajectories it is named "Custom 3".
        /// </summary>
        public int SaveCustomTrajectory(
            string trajectoryName,
            RealSongCustomTrajectoryData data,
            int replaceIndex = -1)
        {
            if (data == null) return -1;
            data.EnsureDefaults();
            data.name = string.IsNullOrWhiteSpace(trajectoryName)
                ? $"Custom {GetCustomTrajectoryCount() + 1}"
                : trajectoryName.Trim();

            var library = new System.Collections.Generic.List<RealSongCustomTrajectoryData>(
                customTrajectoryLibrary ?? new RealSongCustomTrajectoryData[0]);
            // An in-range replaceIndex wins. Otherwise an entry with the same name (ordinal
            // comparison) is overwritten, and if none matches the trajectory is appended at the
            // end.
            int savedIndex = replaceIndex >= 0 && replaceIndex < library.Count
                ? replaceIndex
                : library.FindIndex(item => item != null &&
                    string.Equals(item.name, data.name, System.StringComparison.Ordinal));
            if (savedIndex >= 0) library[savedIndex] = data;
            else
            {
                library.Add(data);
                savedIndex = library.Count - 1;
            }
            customTrajectoryLibrary = library.ToArray();

            // Visuals using the saved slot pick up the new data object. Every trajectory dropdown
            // is rebuilt because a name or the entry count may have changed.
            for (int visualIndex = 0; visualIndex < componentVisuals.Length; visualIndex++)
            {
                var visual = componentVisuals[visualIndex];
                if (visual == null) continue;
                if (visual.activeCustomTrajectoryIndex == savedIndex)
                {
                    visual.customTrajectory = data;
                    RefreshTrajectoryPreview(visual, visualIndex);
                }
                PopulateTrajectoryDropdown(visual, visualIndex);
            }
            RefreshDebugUi(true);
            customTrajectoryManager?.RefreshLibrary();
            return savedIndex;
        }

        /// <summary>
        /// Removes one library entry and renumbers the visuals that reference entries after it.
        /// Returns false for an index out of range.
        /// </summary>
        public bool DeleteCustomTrajectory(int customIndex)
        {
            if (customTrajectoryLibrary == null ||
                customIndex < 0 ||
                customIndex >= customTrajectoryLibrary.Length)
            {
                return false;
            }

            var library = new System.Collections.Generic.List<RealSongCustomTrajectoryData>(
                customTrajectoryLibrary);
            library.RemoveAt(customIndex);
            customTrajectoryLibrary = library.ToArray();

            for (int visualIndex = 0; visualIndex < componentVisuals.Length; visualIndex++)
            {
                var visual = componentVisuals[visualIndex];
                if (visual == null) continue;
                // For example, deleting entry 1: a visual on entry 1 falls back to Still and
                // reverts a CustomVT speed to Constant, a visual on entry 2 moves to 1, and a
                // visual on entry 0 is unchanged.
                if (visual.activeCustomTrajectoryIndex == customIndex)
                {
                    visual.activeCustomTrajectoryIndex = -1;
                    visual.motionMode = RealSongComponentMotionMode.Still;
                    if (visual.speedEvolution == RealSongSpeedEvolutionMode.CustomVT)
                        SetComponentSpeedEvolution(visualIndex, (int)RealSongSpeedEvolutionMode.Constant);
                }
                else if (visual.activeCustomTrajectoryIndex > customIndex)
                {
                    visual.activeCustomTrajectoryIndex--;
                }
                PopulateTrajectoryDropdown(visual, visualIndex);
                RefreshTrajectoryPreview(visual, visualIndex);
            }
            EvaluateAndApply(currentSongTime);
            RefreshDebugUi(true);
            return true;
        }

        public int GetCustomTrajectoryCount()
        {
            return customTrajectoryLibrary == null ? 0 : customTrajectoryLibrary.Length;
        }

        /// <summary>
        /// Bounds- and null-checked lookup of a visual by index, shared by the per-stem setters.
        /// </summary>
        private bool TryGetComponentVisual(
            int componentIndex,
            out RealSongComponentVisual visual)
        {
            visual = null;
            if (componentVisuals == null ||
                componentIndex < 0 ||
                componentIndex >= componentVisuals.Length)
            {
                return false;
            }

            visual = componentVisuals[componentIndex];
            return visual != null;
        }

        /// <summary>
        /// Ignores slider events raised while RefreshDebugUi is writing the UI, then clamps the
        /// volume and pushes it to every stem through the session.
        /// </summary>
        public void SetVolume(float value)
        {
            if (updatingUi) return;
            masterVolume = Mathf.Clamp01(value);
            ApplyStemVolumes();
        }

        /// <summary>
        /// Maps a 0–1 slider value onto the clip length (0.25 of 200 s gives 50 s). It stops the
        /// stems, then reschedules from the new time only if playback was running. A seek while
        /// paused or stopped just moves the clock.
        /// </summary>
        public void SeekNormalized(float normalizedTime)
        {
            if (updatingUi || masterAudioSource == null || masterAudioSource.clip == null) return;

            float newTime = Mathf.Clamp01(normalizedTime) * masterAudioSource.clip.length;
            bool wasPlaying = hasStarted && !isPaused;
            StopStemSources();
            currentSongTime = newTime;
            masterAudioSource.time = newTime;

            if (wasPlaying)
                ScheduleStemSources(newTime);

            EvaluateAndApply(currentSongTime);
            RefreshDebugUi(true);
        }

        /// <summary>
        /// Sizes the parallel per-stem arrays to match componentVisuals and creates fresh state and
        /// behavior objects. Tracks are looked up by elementId in the current analysis and stay
        /// null when no analysis is bound.
        /// </summary>
        private void AllocateRuntimeState()
        {
            int count = componentVisuals != null ? componentVisuals.Length : 0;
            tracks = new MusicElementTrack[count];
            states = new MusicState[count];
            behaviors = new SpatialBehavior[count];
            appliers = new SpatialBehaviorApplier[count];
            // Both spectrum buffers are reallocated here and nowhere else. previousSpectrum
            // therefore starts at zero, so the first flux after a bind is measured against
            // silence.
            spectrum = new float[spectrumSize];
            previousSpectrum = new float[spectrumSize];

            for (int i = 0; i < count; i++)
            {
                var visual = componentVisuals[i];
                tracks[i] = visual != null && analysis != null
                    ? analysis.FindElement(visual.elementId)
                    : null;
                states[i] = new MusicState();
                behaviors[i] = new SpatialBehavior();
                appliers[i] = visual != null && visual.visualTransform != null
                    ? visual.visualTransform.GetComponent<SpatialBehaviorApplier>()
                    : null;
            }
        }

        /// <summary>
        /// Records each visual's starting scale, which UpdateVisualAppearance scales from, creates
        /// the material property block, and gives each applier the stem's element id with automatic
        /// fallback behavior and AudioSource settings turned off.
        /// </summary>
        private void ConfigureVisuals()
        {
            if (componentVisuals == null) return;

            for (int index = 0; index < componentVisuals.Length; index++)
            {
                var visual = componentVisuals[index];
                if (visual == null || visual.visualTransform == null) continue;
                visual.initialScale = visual.visualTransform.localScale;
                visual.propertyBlock = new MaterialPropertyBlock();

                if (appliers[index] != null)
                {
                    appliers[index].objectId = visual.elementId;
                    appliers[index].autoApplyFallbackBehavior = false;
                    appliers[index].applyAudioSourceSettings = false;
                }
            }
        }

        /// <summary>
        /// Re-registers the sources with the session, then applies spatialization and volume, so
        /// newly bound clips get the current settings.
        /// </summary>
        private void ConfigureAudio()
        {
            playbackSession.Configure(masterAudioSource, componentVisuals);
            ApplyStemSpatialization();
            ApplyStemVolumes();
        }

        /// <summary>
        /// Builds every dropdown's options and binds every control. Each binding removes existing
        /// listeners first, so running Initialize again does not stack duplicate handlers.
        /// </summary>
        private void ConfigureUi()
        {
            ConfigureSongDropdown();
            UpdateSongTitle();

            if (ruleDropdown != null)
            {
                ruleDropdown.ClearOptions();
                // These labels map by position onto the profile enum through SetRuleProfile's
                // cast, so their order must match the enum's.
                ruleDropdown.AddOptions(new System.Collections.Generic.List<string>
                {
                    "Comfortable",
                    "Vocal Focus",
                    "Beat Driven",
                    "Immersive",
                    "Glow Stick · Synchronized"
                });
                ruleDropdown.SetValueWithoutNotify((int)selectedRule);
                // The listener is attached after the value is set without notify, so filling the
                // dropdown does not fire SetRuleProfile.
                ruleDropdown.onValueChanged.RemoveAllListeners();
                ruleDropdown.onValueChanged.AddListener(SetRuleProfile);
            }

            if (playPauseButton != null)
            {
                playPauseButton.onClick.RemoveAllListeners();
                playPauseButton.onClick.AddListener(TogglePlayPause);
            }

            if (restartButton != null)
            {
                restartButton.onClick.RemoveAllListeners();
                restartButton.onClick.AddListener(RestartSong);
            }

            if (volumeSlider != null)
            {
                volumeSlider.SetValueWithoutNotify(masterVolume);
                volumeSlider.onValueChanged.RemoveAllListeners();
                volumeSlider.onValueChanged.AddListener(SetVolume);
            }

            // The seek slider is reset to 0 here. During playback RefreshDebugUi updates it
            // without notify, so only user drags call SeekNormalized.
            if (seekSlider != null)
            {
                seekSlider.SetValueWithoutNotify(0f);
                seekSlider.onValueChanged.RemoveAllListeners();
                seekSlider.onValueChanged.AddListener(SeekNormalized);
            }

            for (int i = 0; i < componentVisuals.Length; i++)
            {
                var visual = componentVisuals[i];
                if (visual == null || visual.muteToggle == null) continue;

                // A per-iteration copy of the index is captured so each lambda keeps its own
                // stem's index rather than sharing one variable.
                int componentIndex = i;
                visual.muteToggle.SetIsOnWithoutNotify(visual.debugMuted);
                visual.muteToggle.onValueChanged.RemoveAllListeners();
                visual.muteToggle.onValueChanged.AddListener(value => SetComponentMuted(componentIndex, value));
            }

            for (int i = 0; i < componentVisuals.Length; i++)
            {
                var visual = componentVisuals[i];
                if (visual == null) continue;
                int componentIndex = i;

                if (visual.motionModeDropdown != null)
                {
                    PopulateTrajectoryDropdown(visual, componentIndex);
                    visual.motionModeDropdown.onValueChanged.RemoveAllListeners();
                    visual.motionModeDropdown.onValueChanged.AddListener(
                        value => SetComponentMotionMode(componentIndex, value));
                }

                if (visual.localIntensitySlider != null)
                {
                    visual.localIntensitySlider.SetValueWithoutNotify(visual.localIntensity);
                    visual.localIntensitySlider.onValueChanged.RemoveAllListeners();
                    visual.localIntensitySlider.onValueChanged.AddListener(
                        value => SetComponentLocalIntensity(componentIndex, value));
                }

                if (visual.motionSpeedSlider != null)
                {
                    visual.motionSpeedSlider.SetValueWithoutNotify(visual.motionSpeed);
                    visual.motionSpeedSlider.onValueChanged.RemoveAllListeners();
                    visual.motionSpeedSlider.onValueChanged.AddListener(
                        value => SetComponentMotionSpeed(componentIndex, value));
                }

                if (visual.speedEvolutionDropdown != null)
                {
                    visual.speedEvolutionDropdown.ClearOptions();
                    // Option order must match the speed evolution enum (Constant, Harmonic,
                    // CustomVT), because selections are cast straight from the dropdown index.
                    visual.speedEvolutionDropdown.AddOptions(
                        new System.Collections.Generic.List<string> { "Constant", "Harmonic", "Custom V–T" });
                    visual.speedEvolutionDropdown.SetValueWithoutNotify((int)visual.speedEvolution);
                    RefreshDropdownCaption(visual.speedEvolutionDropdown, (int)visual.speedEvolution);
                    visual.speedEvolutionDropdown.onValueChanged.RemoveAllListeners();
                    visual.speedEvolutionDropdown.onValueChanged.AddListener(
                        value => SetComponentSpeedEvolution(componentIndex, value));
                }

                if (visual.correlationDropdown != null)
                {
                    visual.correlationDropdown.ClearOptions();
                    // Labels map by index onto the correlation enum's order: Independent, Melody,
                    // DrumBeat, Rhythm.
                    visual.correlationDropdown.AddOptions(
                        new System.Collections.Generic.List<string> { "Independent", "Melody", "Drum", "Rhythm" });
                    visual.correlationDropdown.SetValueWithoutNotify((int)visual.correlationMode);
                    RefreshDropdownCaption(visual.correlationDropdown, (int)visual.correlationMode);
                    visual.correlationDropdown.onValueChanged.RemoveAllListeners();
                    visual.correlationDropdown.onValueChanged.AddListener(
                        value => SetComponentCorrelation(componentIndex, value));
                }

                if (visual.centerModeDropdown != null)
                {
                    visual.centerModeDropdown.ClearOptions();
                    visual.centerModeDropdown.AddOptions(
                        new System.Collections.Generic.List<string> { "Policy", "Receiver", "Custom" });
                    visual.centerModeDropdown.SetValueWithoutNotify((int)visual.centerMode);
                    RefreshDropdownCaption(visual.centerModeDropdown, (int)visual.centerMode);
                    visual.centerModeDropdown.onValueChanged.RemoveAllListeners();
                    visual.centerModeDropdown.onValueChanged.AddListener(
                        value => SetComponentCenterMode(componentIndex, value));
                }

                // Each axis slider writes one coordinate of the local custom center, and moving it
                // also switches the stem to the Custom center mode.
                ConfigureCenterSlider(
                    visual.centerXSlider,
                    visual.customCenterLocalPosition.x,
                    value => SetComponentCustomCenterAxis(componentIndex, 0, value));
                ConfigureCenterSlider(
                    visual.centerYSlider,
                    visual.customCenterLocalPosition.y,
                    value => SetComponentCustomCenterAxis(componentIndex, 1, value));
                ConfigureCenterSlider(
                    visual.centerZSlider,
                    visual.customCenterLocalPosition.z,
                    value => SetComponentCustomCenterAxis(componentIndex, 2, value));
                UpdateCenterSliderInteractivity(visual);
                UpdateLocalIntensityText(visual);
                UpdateMotionSpeedText(visual);
                RefreshTrajectoryPreview(visual, componentIndex);
            }

            RefreshRuleDescription();
            UpdatePlayPauseLabel();
        }

        /// <summary>
        /// Sets the slider's initial value without notify before attaching the single listener, so
        /// setup does not call the center setter.
        /// </summary>
        private static void ConfigureCenterSlider(
            Slider slider,
            float value,
            UnityEngine.Events.UnityAction<float> listener)
        {
            if (slider == null) return;
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.RemoveAllListeners();
            slider.onValueChanged.AddListener(listener);
        }

        /// <summary>
        /// Custom center sliders are interactive only in the Custom center mode. In the Policy and
        /// Receiver modes they show the stored values but are locked.
        /// </summary>
        private static void UpdateCenterSliderInteractivity(
            RealSongComponentVisual visual)
        {
            bool editable = visual != null && visual.centerMode == RealSongMotionCenterMode.Custom;
            if (visual == null) return;
            if (visual.centerXSlider != null) visual.centerXSlider.interactable = editable;
            if (visual.centerYSlider != null) visual.centerYSlider.interactable = editable;
            if (visual.centerZSlider != null) visual.centerZSlider.interactable = editable;
        }

        /// <summary>
        /// Rebuilds a stem's trajectory dropdown as the built-in labels followed by one entry per
        /// saved trajectory, then reselects the visual's current choice.
        /// </summary>
        private void PopulateTrajectoryDropdown(
            RealSongComponentVisual visual,
            int componentIndex)
        {
            if (visual == null || visual.motionModeDropdown == null) return;

            // These fourteen labels must stay in the motion mode enum's order and number, because
            // GetTrajectoryDropdownIndex places custom entries after the enum's length.
            var options = new System.Collections.Generic.List<string>
            {
                "Still", "Policy", "Harmonic Axis", "Harmonic Left–Right", "Harmonic Front–Back",
                "Lissajous", "Orbit Layers", "Figure Eight", "Glow Stick",
                "Custom (unsaved)", "Orbit Horizontal · X–Z", "Corkscrew · 3D",
                "Spherical Lissajous · 3D", "Trefoil Knot · 3D"
            };
            if (customTrajectoryLibrary != null)
            {
                for (int index = 0; index < customTrajectoryLibrary.Length; index++)
                {
                    var trajectory = customTrajectoryLibrary[index];
                    // Unnamed or null library slots show "Custom N" with a 1-based number,
                    // matching the default naming in SaveCustomTrajectory.
                    options.Add(trajectory != null && !string.IsNullOrWhiteSpace(trajectory.name)
                        ? trajectory.name
                        : $"Custom {index + 1}");
                }
            }

            visual.motionModeDropdown.ClearOptions();
            visual.motionModeDropdown.AddOptions(options);
            int selectedIndex = GetTrajectoryDropdownIndex(visual);
            visual.motionModeDropdown.SetValueWithoutNotify(selectedIndex);
            RefreshDropdownCaption(visual.motionModeDropdown, selectedIndex);
            RefreshTrajectorySelectionText(visual);
        }

        /// <summary>
        /// Maps a visual to its dropdown index: the enum value itself, or the enum count plus the
        /// library index when it uses a saved custom trajectory. A null visual maps to 0.
        /// </summary>
        private static int GetTrajectoryDropdownIndex(RealSongComponentVisual visual)
        {
            int builtInCount = System.Enum.GetValues(typeof(RealSongComponentMotionMode)).Length;
            if (visual == null || visual.motionMode != RealSongComponentMotionMode.Custom ||
                visual.activeCustomTrajectoryIndex < 0)
            {
                return visual == null ? 0 : (int)visual.motionMode;
            }
            return builtInCount + visual.activeCustomTrajectoryIndex;
        }

        /// <summary>
        /// With no songs it shows an import prompt. Otherwise it shows the clamped selected song's
        /// display name, or a placeholder for a null entry.
        /// </summary>
        private void UpdateSongTitle()
        {
            if (songTitleText == null) return;
            if (availableSongs == null || availableSongs.Length == 0)
            {
                songTitleText.text = "IMPORT A SONG TO BEGIN\n<size=14>Local processing creates four synchronized stems and rule-based labels.</size>";
                return;
            }

            int ensuredIndex = Mathf.Clamp(selectedSongIndex, 0, availableSongs.Length - 1);
            var song = availableSongs[ensuredIndex];
            songTitleText.text =
                (song != null ? song.displayName : "Unavailable song") +
                "\n<size=14>Four separated stems · synchronized moving 3D audio</size>";
        }

        /// <summary>
        /// Lists the song display names, or a single disabled placeholder when the list is empty,
        /// and rebinds SelectSong as the only listener.
        /// </summary>
        private void ConfigureSongDropdown()
        {
            if (songDropdown == null) return;
            var options = new System.Collections.Generic.List<string>(availableSongs?.Length ?? 0);
            if (availableSongs != null)
                for (int index = 0; index < availableSongs.Length; index++)
                    options.Add(availableSongs[index] != null
                        ? availableSongs[index].displayName
                        : "Unavailable song");
            if (options.Count == 0) options.Add("Import a song…");

            songDropdown.ClearOptions();
            songDropdown.AddOptions(options);
            songDropdown.SetValueWithoutNotify(
                Mathf.Clamp(selectedSongIndex, 0, options.Count - 1));
            songDropdown.interactable = availableSongs != null && availableSongs.Length > 0;
            songDropdown.onValueChanged.RemoveAllListeners();
            songDropdown.onValueChanged.AddListener(SelectSong);
            UpdateSongTitle();
        }

        /// <summary>
        /// Puts the controller into the no-song state. The analysis and evaluator are cleared and
        /// every clip reference is removed, so HasLoadedSong becomes false.
        /// </summary>
        private void ClearBoundSong()
        {
            StopStemSources();
            analysisJson = null;
            analysis = null;
            evaluator = null;
            estimatedBpm = 0f;
            currentSongTime = 0f;
            hasStarted = false;
            isPaused = false;
            if (masterAudioSource != null) masterAudioSource.clip = null;
            if (componentVisuals != null)
                for (int index = 0; index < componentVisuals.Length; index++)
                    if (componentVisuals[index]?.stemAudioSource != null)
                        componentVisuals[index].stemAudioSource.clip = null;
        }

        /// <summary>
        /// Fills the shared spectrum buffer from one source, or zeroes it when there is no source
        /// or clip. When asked, it also updates spectralFlux against the previous capture.
        /// </summary>
        private void CaptureSpectrum(
            AudioSource source,
            bool updateSpectralFlux)
        {
            if (source == null || source.clip == null)
            {
                System.Array.Clear(spectrum, 0, spectrum.Length);
                return;
            }

            source.GetSpectrumData(spectrum, 0, fftWindow);
            if (!updateSpectralFlux) return;

            // Flux sums only rising bins, then scales by 45 and clamps. A total rise of 0.01 gives
            // 0.45, and any total rise of about 0.022 or more saturates at 1.
            float flux = 0f;
            for (int i = 0; i < spectrum.Length; i++)
            {
                flux += Mathf.Max(0f, spectrum[i] - previousSpectrum[i]);
                previousSpectrum[i] = spectrum[i];
            }

            spectralFlux = Mathf.Clamp01(flux * 45f);
        }

        /// <summary>
        /// Evaluation pipeline for one song time. It does nothing unless a song is bound, so the UI
        /// setters can call it safely before a song loads.
        /// </summary>
        private void EvaluateAndApply(float songTime)
        {
            if (!HasLoadedSong || evaluator == null) return;

            // Profile values are rewritten on every call because the context and comfort objects
            // are reused and the previous call may have scaled globalIntensity.
            ConfigureRuleContext();
            float baseIntensity = behaviorContext.globalIntensity;
            // The context time is the Time.time at which the song would have started, so behaviors
            // and trajectories stamped with it line up with song time.
            behaviorContext.time = Time.time - songTime;

            // First pass: evaluate the analysis, blend in the live spectrum, and generate each
            // stem's behavior, with global intensity scaled by that stem's local intensity.
            for (int i = 0; i < componentVisuals.Length; i++)
            {
                var visual = componentVisuals[i];
                evaluator.Evaluate(tracks[i], songTime, false, states[i]);
                // All stems share one spectrum buffer, read immediately by BlendLiveSpectrum. Flux
                // is updated only for the visual whose elementId is exactly "drums", so
                // spectralFlux always tracks that stem.
                CaptureSpectrum(
                    visual != null ? visual.stemAudioSource : null,
                    visual != null && visual.elementId == "drums");
                BlendLiveSpectrum(visual, states[i]);

                // For example, the Comfortable profile's 0.65 with a local intensity of 2 gives
                // 1.3 for this stem. The base value is restored before coordination.
                behaviorContext.globalIntensity = baseIntensity * (visual != null ? visual.localIntensity : 1f);
                behaviorGenerator.GenerateInto(states[i], behaviorContext, behaviors[i]);
                ApplyProfileOverrides(states[i], behaviors[i]);
            }

            behaviorContext.globalIntensity = baseIntensity;
            // Coordination runs over all stems together after every behavior exists, so the
            // comfort limits can see the whole set.
            coordinator.Apply(states, behaviors, behaviorContext, comfort);

            var origin = stageOrigin != null ? stageOrigin : transform;
            var drumState = FindDrumState();

            // Second pass: turn each coordinated behavior into a stage position, override it with
            // the stem's motion mode, then push it to the applier and update the visuals.
            for (int i = 0; i < componentVisuals.Length; i++)
            {
                var visual = componentVisuals[i];
                var behavior = behaviors[i];
                Vector3 basePosition = ToStagePosition(
                    origin,
                    behavior.azimuth,
                    behavior.elevation,
                    behavior.distance);
                ApplyComponentMotion(i, visual, states[i], drumState, behavior, origin, basePosition, songTime);
                behavior.startTime = behaviorContext.time;
                // In Policy mode the trajectory is recentered on the resolved center and restarted
                // at the song's start time, so the applier's own trajectory animation runs around
                // that point.
                if (visual != null &&
                    visual.motionMode == RealSongComponentMotionMode.Policy &&
                    behavior.trajectory != null)
                {
                    behavior.trajectory.center = behavior.position;
                    behavior.trajectory.startTime = behaviorContext.time;
                }

                if (appliers[i] != null)
                    appliers[i].ApplyBehavior(behavior, Time.time);

                UpdateGlowStickRenderer(visual);
                UpdateVisualAppearance(visual, states[i], behavior);
            }

            // The period label comes from the first stem's section name, or "Unlabelled" when it
            // is empty.
            currentPeriod = states.Length > 0 && !string.IsNullOrEmpty(states[0].sectionName)
                ? states[0].sectionName
                : "Unlabelled";
        }

        /// <summary>
        /// Replaces a behavior's position with a procedural offset around a resolved center. It
        /// builds a local frame (outward from the stage origin, lateral, up), advances the phase,
        /// and scales each mode's shape by intensity and role.
        /// </summary>
        private void ApplyComponentMotion(
            int componentIndex,
            RealSongComponentVisual visual,
            MusicState componentState,
            MusicState drumState,
            SpatialBehavior behavior,
            Transform origin,
            Vector3 basePosition,
            float songTime)
        {
            if (visual == null || behavior == null) return;

            Vector3 motionCenter = ResolveMotionCenter(visual, basePosition, origin);
            visual.resolvedCenterWorldPosition = motionCenter;
            UpdateCenterVisual(visual, motionCenter);

            // Policy mode keeps the generator's trajectory and only moves its center. The glow
            // stick is hidden and the recorded offset is zeroed.
            if (visual.motionMode == RealSongComponentMotionMode.Policy)
            {
                behavior.position = motionCenter;
                visual.lastIndependentOffset = Vector3.zero;
                SetGlowStickVisible(visual, false);
                return;
            }

            // The outward direction is the center's horizontal direction from the origin. A center
            // at the origin normalizes to zero and falls back to forward. Lateral is that
            // direction turned 90° about up, so outward (0,0,1) gives lateral (1,0,0).
            Vector3 localCenter = origin.InverseTransformPoint(motionCenter);
            Vector3 horizontalOutward = new Vector3(localCenter.x, 0f, localCenter.z).normalized;
            if (horizontalOutward.sqrMagnitude < 0.01f) horizontalOutward = Vector3.forward;
            Vector3 lateral = new Vector3(horizontalOutward.z, 0f, -horizontalOutward.x);

            // GlowStick uses the BPM-derived cycle so every stem swings together. Other modes use
            // per-role frequencies so the stems drift apart.
            float frequency = visual.motionMode == RealSongComponentMotionMode.GlowStick
                ? GetGlowStickCycleFrequency(estimatedBpm)
                : GetIndependentFrequency(visual.elementId, componentIndex);
            float phase = AdvanceMotionPhase(visual, componentIndex, componentState, drumState, songTime, frequency);
            // Local intensity 0–4 maps to 0–0.34 of the scene radius, times the role scale. With
            // radius 4 and intensity 1, drums get 0.34 and lead vocal 0.187.
            float intensity = Mathf.InverseLerp(0f, 4f, visual.localIntensity);
            float amplitude = sceneRadius * Mathf.Lerp(0f, 0.34f, intensity) * GetRoleMotionScale(visual.elementId);
            Vector3 localOffset = Vector3.zero;

            switch (visual.motionMode)
            {
                case RealSongComponentMotionMode.HarmonicAxis:
                    // The harmonic modes move along a single axis with a three-term sum. The axis
                    // mode moves along the outward direction, so the stem moves toward and away
                    // from the origin.
                    localOffset = horizontalOutward * amplitude * Harmonic(phase, 0.62f, 0.26f, 0.12f);
                    break;
                case RealSongComponentMotionMode.HarmonicLeftRight:
                    localOffset = Vector3.right * amplitude * Harmonic(phase, 0.72f, 0.20f, 0.08f);
                    break;
                case RealSongComponentMotionMode.HarmonicFrontBack:
                    localOffset = Vector3.forward * amplitude * Harmonic(phase, 0.72f, 0.20f, 0.08f);
                    break;
                case RealSongComponentMotionMode.Lissajous:
                    localOffset =
                        lateral * amplitude * (0.58f * Mathf.Sin(phase) + 0.18f * Mathf.Cos(phase * 2.31f + 0.40f)) +
                        Vector3.up * amplitude * (0.24f * Mathf.Cos(phase * 0.73f + 0.80f)) +
                        horizontalOutward * amplitude * (0.38f * Mathf.Sin(phase * 1.37f + 1.20f));
                    break;
                case RealSongComponentMotionMode.OrbitLayers:
                    localOffset =
                        lateral * amplitude * (0.61f * Mathf.Cos(phase) + 0.17f * Mathf.Sin(phase * 2.17f)) +
                        horizontalOutward * amplitude * (0.36f * Mathf.Sin(phase * 0.61f) + 0.16f * Mathf.Cos(phase * 1.71f)) +
                        Vector3.up * amplitude * 0.18f * Mathf.Sin(phase * 1.13f + 0.70f);
                    break;
                case RealSongComponentMotionMode.FigureEightLayers:
                    localOffset =
                        lateral * amplitude * (0.62f * Mathf.Sin(phase) + 0.13f * Mathf.Cos(phase * 2.70f)) +
                        horizontalOutward * amplitude * (0.34f * Mathf.Sin(phase * 2f) + 0.12f * Mathf.Cos(phase * 0.81f)) +
                        Vector3.up * amplitude * 0.16f * Mathf.Cos(phase * 1.41f);
                    break;
                case RealSongComponentMotionMode.OrbitHorizontalXZ:
                    localOffset =
                        Vector3.right * amplitude * 0.72f * Mathf.Cos(phase) +
                        Vector3.forward * amplitude * 0.72f * Mathf.Sin(phase);
                    break;
                case RealSongComponentMotionMode.Corkscrew3D:
                    localOffset =
                        Vector3.right * amplitude * 0.64f * Mathf.Cos(phase) +
                        Vector3.forward * amplitude * 0.64f * Mathf.Sin(phase) +
                        Vector3.up * amplitude * 0.34f * Mathf.Sin(phase * 2f + 0.25f);
                    break;
                case RealSongComponentMotionMode.SphericalLissajous3D:
                    localOffset =
                        Vector3.right * amplitude * 0.58f * Mathf.Sin(phase + 0.20f) +
                        Vector3.up * amplitude * 0.48f * Mathf.Sin(phase * 2f + 1.05f) +
                        Vector3.forward * amplitude * 0.58f * Mathf.Cos(phase * 3f + 0.35f);
                    break;
                case RealSongComponentMotionMode.TrefoilKnot3D:
                    localOffset =
                        Vector3.right * amplitude * (Mathf.Sin(phase) + 2f * Mathf.Sin(phase * 2f)) / 3f +
                        Vector3.up * amplitude * -Mathf.Sin(phase * 3f) / 3f +
                        Vector3.forward * amplitude * (Mathf.Cos(phase) - 2f * Mathf.Cos(phase * 2f)) / 3f;
                    break;
                case RealSongComponentMotionMode.GlowStick:
                    // The swing weights add up to 1, so the angle stays within ±68° at full
                    // intensity and stays at 0 when intensity is 0.
                    float swing =
                        0.78f * Mathf.Sin(phase) +
                        0.18f * Mathf.Sin(phase * 3f) +
                        0.04f * Mathf.Cos(phase * 5f + 0.35f);
                    float angle = swing * Mathf.Lerp(0f, 68f, intensity) * Mathf.Deg2Rad;
                    float length = sceneRadius * Mathf.Lerp(0.22f, 0.4f, intensity);
                    Vector3 direction = (Vector3.up * Mathf.Cos(angle) + Vector3.right * Mathf.Sin(angle)).normalized;
                    // The stem's pivot sits one stick length below the center, and the stem rides
                    // on the tip. At angle 0 the offset is zero, and at other angles the tip
                    // traces an arc through the center.
                    localOffset = -Vector3.up * length + direction * length;
                    visual.glowStickDirection = origin.TransformDirection(direction).normalized;
                    visual.glowStickLength = length;
                    SetGlowStickVisible(visual, true);
                    break;
                case RealSongComponentMotionMode.Custom:
                    if (visual.customTrajectory == null) visual.customTrajectory = new RealSongCustomTrajectoryData();
                    visual.customTrajectory.EnsureDefaults();
                    // The phase is mapped to 0–1 around the closed path, and 0.5 is subtracted.
                    // After doubling, a sampled coordinate of 0 or 1 lands at minus or plus the
                    // amplitude on lateral, up and outward.
                    Vector3 sampled = RealSongCustomTrajectorySampler.SampleClosed(
                        visual.customTrajectory.pathPoints3D,
                        phase / (Mathf.PI * 2f)) - Vector3.one * 0.5f;
                    localOffset =
                        lateral * amplitude * 2f * sampled.x +
                        Vector3.up * amplitude * 2f * sampled.y +
                        horizontalOutward * amplitude * 2f * sampled.z;
                    break;
                case RealSongComponentMotionMode.Still:
                default:
                    localOffset = Vector3.zero;
                    break;
            }

            // Every mode except GlowStick hides the stick, so switching away from it never leaves
            // a stale line behind.
            if (visual.motionMode != RealSongComponentMotionMode.GlowStick)
                SetGlowStickVisible(visual, false);
            // The offset is converted to world space with the origin's rotation and scale.
            // Clearing the trajectory makes the applier place the stem at the computed position
            // instead of animating a generated path.
            visual.lastIndependentOffset = origin.TransformVector(localOffset);
            behavior.position = motionCenter + visual.lastIndependentOffset;
            behavior.trajectory = null;
            if (visual.trajectoryPreview != null)
                visual.trajectoryPreview.SetRuntimePhase(phase);
        }

        /// <summary>
        /// Picks the point a stem moves around: the listener's position, a custom point local to
        /// the origin, or the policy position. Receiver falls back to the policy position when no
        /// listener was found.
        /// </summary>
        private Vector3 ResolveMotionCenter(
            RealSongComponentVisual visual,
            Vector3 policyPosition,
            Transform origin)
        {
            if (visual == null) return policyPosition;
            switch (visual.centerMode)
            {
                case RealSongMotionCenterMode.Receiver:
                    return cachedAudioListener != null ? cachedAudioListener.position : policyPosition;
                case RealSongMotionCenterMode.Custom:
                    return origin.TransformPoint(visual.customCenterLocalPosition);
                case RealSongMotionCenterMode.Policy:
                default:
                    return policyPosition;
            }
        }

        /// <summary>
        /// Moves the center marker and draws the link from the center to the visual's current
        /// position, which is still last frame's position until the applier runs.
        /// </summary>
        private static void UpdateCenterVisual(
            RealSongComponentVisual visual,
            Vector3 center)
        {
            if (visual == null) return;
            if (visual.centerMarkerTransform != null)
                visual.centerMarkerTransform.position = center;
            if (visual.centerLinkRenderer != null && visual.visualTransform != null)
            {
                visual.centerLinkRenderer.SetPosition(0, center);
                visual.centerLinkRenderer.SetPosition(1, visual.visualTransform.position);
            }
        }

        /// <summary>
        /// Advances a stem's phase by the elapsed song time, scaled by frequency, user speed and
        /// the combined evolution × correlation multiplier, and stores it on the visual.
        /// </summary>
        private float AdvanceMotionPhase(
            RealSongComponentVisual visual,
            int componentIndex,
            MusicState componentState,
            MusicState drumState,
            float songTime,
            float frequency)
        {
            // The phase is re-seeded on first use, on a backward seek or restart, or on a jump of
            // more than 1 s. GlowStick re-seeds from absolute song time so stems stay
            // synchronized. Other modes re-seed to their index offset.
            if (visual.lastMotionSongTime < 0f ||
                songTime < visual.lastMotionSongTime ||
                songTime - visual.lastMotionSongTime > 1f)
            {
                visual.motionPhase = visual.motionMode == RealSongComponentMotionMode.GlowStick
                    ? Mathf.Repeat(
                        songTime * frequency * Mathf.Clamp(visual.motionSpeed, 0f, 4f) * Mathf.PI * 2f,
                        Mathf.PI * 2f)
                    : componentIndex * 1.173f;
                visual.lastMotionSongTime = songTime;
            }

            // Per-step time is capped at 0.1 s, so a slow frame or a 0.9 s forward jump adds at
            // most a tenth of a second of motion.
            float deltaTime = Mathf.Clamp(songTime - visual.lastMotionSongTime, 0f, 0.1f);
            // Position within the current motion cycle, used to sample the custom speed curve. For
            // example, 10 s × 0.25 Hz × speed 1 gives 2.5, which wraps to 0.5.
            float speedCurveCycle = Mathf.Repeat(
                songTime * Mathf.Max(0.01f, frequency) * Mathf.Max(0.05f, visual.motionSpeed),
                1f);
            float evolution = GetSpeedEvolutionMultiplier(
                visual,
                componentIndex,
                songTime,
                speedCurveCycle);
            float correlation = GetCorrelationMultiplier(
                visual,
                componentState,
                drumState,
                songTime);
            // The combined multiplier is clamped to 0–4 and stored for the status text. Phase
            // advance equals dt × frequency × speed × multiplier × 2π, so 0.016 s at 0.25 Hz and
            // 1× adds about 0.025 rad.
            visual.currentSpeedMultiplier = Mathf.Clamp(evolution * correlation, 0f, 4f);
            visual.motionPhase = Mathf.Repeat(
                visual.motionPhase +
                    deltaTime *
                    frequency *
                    Mathf.Clamp(visual.motionSpeed, 0f, 4f) *
                    visual.currentSpeedMultiplier *
                    Mathf.PI * 2f,
                Mathf.PI * 2f);
            visual.lastMotionSongTime = songTime;
            return visual.motionPhase;
        }

        /// <summary>
        /// Returns a speed factor: 1 for Constant, a slow sine between 0.35 and 1.65 for Harmonic
        /// (about a 9.1 s period, offset per stem), or the custom trajectory's speed curve for
        /// CustomVT.
        /// </summary>
        private float GetSpeedEvolutionMultiplier(
            RealSongComponentVisual visual,
            int componentIndex,
            float songTime,
            float speedCurveCycle)
        {
            switch (visual.speedEvolution)
            {
                case RealSongSpeedEvolutionMode.Harmonic:
                    return 1f + 0.65f * Mathf.Sin(songTime * Mathf.PI * 0.22f + componentIndex * 0.91f);
                case RealSongSpeedEvolutionMode.CustomVT:
                    // CustomVT without a custom trajectory falls back to a factor of 1 instead of
                    // sampling.
                    if (visual.customTrajectory == null) return 1f;
                    visual.customTrajectory.EnsureDefaults();
                    return RealSongCustomTrajectorySampler.SampleSpeed(
                        visual.customTrajectory.speedCurvePoints,
                        speedCurveCycle);
                case RealSongSpeedEvolutionMode.Constant:
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Returns a speed factor that follows the music. Melody takes the most melodic stem's
        /// strength and pitch, DrumBeat decays from each beat, and Rhythm follows onsets plus
        /// spectral flux. Independent returns 1.
        /// </summary>
        private float GetCorrelationMultiplier(
            RealSongComponentVisual visual,
            MusicState componentState,
            MusicState drumState,
            float songTime)
        {
            switch (visual.correlationMode)
            {
                case RealSongMotionCorrelationMode.Melody:
                    var melodyState = FindMelodyState();
                    // The melody factor ranges from 0.62 to 1.52. MIDI notes 42–90 map to 0–1 for
                    // pitch, and a negative note counts as the midpoint 0.5.
                    float strength = melodyState != null ? Mathf.Clamp01(melodyState.melodyStrength) : 0f;
                    float pitch = melodyState != null && melodyState.melodyMidiNote >= 0
                        ? Mathf.InverseLerp(42f, 90f, melodyState.melodyMidiNote)
                        : 0.5f;
                    return 0.62f + strength * 0.72f + pitch * 0.18f;
                case RealSongMotionCorrelationMode.DrumBeat:
                    // Without a drum state, the beat phase is derived from song time and BPM. The
                    // factor is 2.65 on the beat, about 0.72 halfway through, and about 0.56 just
                    // before the next beat.
                    float beatPhase = drumState != null ? drumState.beatPhase : Mathf.Repeat(songTime * estimatedBpm / 60f, 1f);
                    return 0.55f + 2.1f * Mathf.Exp(-5f * beatPhase);
                case RealSongMotionCorrelationMode.Rhythm:
                    // A drum state's onset is preferred over the stem's own. The result ranges
                    // from 0.5 with no onsets to 2.7 at full onset.
                    float onset = Mathf.Clamp01(
                        (drumState != null ? drumState.onsetStrength : componentState != null ? componentState.onsetStrength : 0f) * 0.55f +
                        spectralFlux * 0.75f);
                    return 0.5f + onset * 2.2f;
                case RealSongMotionCorrelationMode.Independent:
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// First stem whose role reads as drums. Without one it falls back to the first stem, or to
        /// null when there are no stems.
        /// </summary>
        private MusicState FindDrumState()
        {
            for (int i = 0; i < states.Length; i++)
                if (IsDrumRole(states[i])) return states[i];
            return states.Length > 0 ? states[0] : null;
        }

        /// <summary>
        /// Picks the stem with the highest melody score, weighted 0.7 for prominence and 0.3 for
        /// strength. Ties keep the earlier stem.
        /// </summary>
        private MusicState FindMelodyState()
        {
            MusicState best = null;
            float bestValue = -1f;
            for (int i = 0; i < states.Length; i++)
            {
                var candidate = states[i];
                if (candidate == null) continue;
                float value = candidate.melodyProminence * 0.7f + candidate.melodyStrength * 0.3f;
                if (value > bestValue) { best = candidate; bestValue = value; }
            }
            return best ?? (states.Length > 0 ? states[0] : null);
        }

        private static void SetGlowStickVisible(
            RealSongComponentVisual visual,
            bool visible)
        {
            if (visual != null && visual.glowStickRenderer != null)
                visual.glowStickRenderer.enabled = visible;
        }

        /// <summary>
        /// Draws the stick from the pivot (the visual position minus direction × length) to the
        /// visual. This runs after the applier has moved the visual this frame.
        /// </summary>
        private void UpdateGlowStickRenderer(RealSongComponentVisual visual)
        {
            if (visual == null ||
                visual.glowStickRenderer == null ||
                visual.motionMode != RealSongComponentMotionMode.GlowStick ||
                visual.visualTransform == null)
            {
                return;
            }

            Vector3 visualPosition = visual.visualTransform.position;
            visual.glowStickRenderer.SetPosition(
                0,
                visualPosition - visual.glowStickDirection * visual.glowStickLength);
            visual.glowStickRenderer.SetPosition(1, visualPosition);
        }

        private static void UpdateLocalIntensityText(RealSongComponentVisual visual)
        {
            if (visual != null && visual.localIntensityText != null)
                visual.localIntensityText.text = "INT " + visual.localIntensity.ToString("0.00");
        }

        private static void UpdateMotionSpeedText(RealSongComponentVisual visual)
        {
            if (visual != null && visual.motionSpeedText != null)
                visual.motionSpeedText.text = "SPD " + visual.motionSpeed.ToString("0.00") + "×";
        }

        /// <summary>
        /// Rewrites the caption from the clamped option, because SetValueWithoutNotify alone may
        /// not update the visible caption.
        /// </summary>
        private static void RefreshDropdownCaption(Dropdown dropdown, int selectedIndex)
        {
            if (dropdown == null || dropdown.captionText == null || dropdown.options == null || dropdown.options.Count == 0) return;
            int i = Mathf.Clamp(selectedIndex, 0, dropdown.options.Count - 1);
            dropdown.captionText.text = dropdown.options[i].text;
        }

        /// <summary>
        /// Shows the selected dropdown label, or the enum name when the dropdown is missing or the
        /// index is out of range.
        /// </summary>
        private static void RefreshTrajectorySelectionText(RealSongComponentVisual visual)
        {
            if (visual == null || visual.trajectorySelectionText == null) return;
            int index = GetTrajectoryDropdownIndex(visual);
            if (visual.motionModeDropdown != null && visual.motionModeDropdown.options != null &&
                index >= 0 && index < visual.motionModeDropdown.options.Count)
                visual.trajectorySelectionText.text = visual.motionModeDropdown.options[index].text;
            else visual.trajectorySelectionText.text = visual.motionMode.ToString();
        }

        /// <summary>
        /// Sends the mode, intensity and custom path to the preview widget. The runtime phase is
        /// pushed separately by ApplyComponentMotion.
        /// </summary>
        private static void RefreshTrajectoryPreview(RealSongComponentVisual visual, int componentIndex)
        {
            if (visual != null && visual.trajectoryPreview != null)
            {
                visual.trajectoryPreview.SetPreview(visual.motionMode, visual.localIntensity);
                visual.trajectoryPreview.SetCustomPath(visual.customTrajectory);
            }
        }

        /// <summary>
        /// Three-term sum with fixed, non-integer frequency ratios, so the motion does not repeat
        /// exactly each cycle. The result stays within ±(a + b + c).
        /// </summary>
        private static float Harmonic(
            float phase,
            float a,
            float b,
            float c)
        {
            return a * Mathf.Sin(phase) +
                   b * Mathf.Cos(phase * 1.67f + 0.63f) +
                   c * Mathf.Sin(phase * 2.43f + 1.11f);
        }

        /// <summary>
        /// Per-role base motion frequency in Hz, matched case-insensitively. Unknown ids get 0.09
        /// plus 0.037 per index, so index 2 gives 0.164 Hz.
        /// </summary>
        private static float GetIndependentFrequency(
            string elementId,
            int fallbackIndex)
        {
            if (string.Equals(elementId, "lead-vocal", System.StringComparison.OrdinalIgnoreCase)) return 0.115f;
            if (string.Equals(elementId, "drums", System.StringComparison.OrdinalIgnoreCase)) return 0.305f;
            if (string.Equals(elementId, "bass", System.StringComparison.OrdinalIgnoreCase)) return 0.075f;
            if (string.Equals(elementId, "other-instruments", System.StringComparison.OrdinalIgnoreCase)) return 0.165f;
            return 0.09f + fallbackIndex * 0.037f;
        }

        /// <summary>
        /// One swing per eight beats (BPM / 60 / 8), clamped to 0.1–0.32 Hz. For example, 120 BPM
        /// gives 0.25 Hz, 200 BPM is capped at 0.32, and a BPM of 0 gives 0.1.
        /// </summary>
        public static float GetGlowStickCycleFrequency(float bpm)
        {
            return Mathf.Clamp(Mathf.Max(1f, bpm) / 480f, 0.1f, 0.32f);
        }

        /// <summary>
        /// Amplitude scale by role: drums move the most, vocal and bass the least, and any other id
        /// gets 0.88.
        /// </summary>
        private static float GetRoleMotionScale(string elementId)
        {
            if (string.Equals(elementId, "lead-vocal", System.StringComparison.OrdinalIgnoreCase)) return 0.55f;
            if (string.Equals(elementId, "drums", System.StringComparison.OrdinalIgnoreCase)) return 1.00f;
            if (string.Equals(elementId, "bass", System.StringComparison.OrdinalIgnoreCase)) return 0.58f;
            return 0.88f;
        }

        /// <summary>
        /// Blends the stem's measured band energy into the evaluated state, so live audio raises
        /// energy and activity and drum onsets pick up spectral flux. Analysis confidence is capped
        /// at 0.9.
        /// </summary>
        private void BlendLiveSpectrum(
            RealSongComponentVisual visual,
            MusicState state)
        {
            if (visual == null || state == null) return;

            float measuredEnergy = GetBandEnergy(
                visual.minimumFrequency,
                visual.maximumFrequency,
                visual.spectrumGain);
            // Exponential smoothing that does not depend on frame rate. At a rate of 9 and 1/60 s
            // frames the blend factor is about 0.139 per frame.
            float smoothing = 1f - Mathf.Exp(-energySmoothing * Time.unscaledDeltaTime);
            visual.smoothedEnergy = Mathf.Lerp(visual.smoothedEnergy, measuredEnergy, smoothing);

            float metadataEnergy = state.elementEnergy;
            // Energy mixes 45% of the analysis value with 85% of the live value and is clamped.
            // Activity decays toward the live energy but never drops below it.
            state.elementEnergy = Mathf.Clamp01(metadataEnergy * 0.45f + visual.smoothedEnergy * 0.85f);
            state.elementActivity = Mathf.Clamp01(
                Mathf.Max(state.elementActivity * 0.55f, visual.smoothedEnergy));
            if (IsDrumRole(state))
                state.onsetStrength = Mathf.Max(state.onsetStrength, spectralFlux);
            state.analysisConfidence = Mathf.Min(state.analysisConfidence, 0.9f);
        }

        /// <summary>
        /// Averages the spectrum bins inside a frequency band, then takes the square root and
        /// applies the gain. With a 48 kHz output, 1024 bins and a 60–250 Hz band, the bins run
        /// from floor(2.56)=2 to ceil(10.67)=11.
        /// </summary>
        private float GetBandEnergy(
            float minimumFrequency,
            float maximumFrequency,
            float gain)
        {
            if (spectrum.Length == 0) return 0f;
            float nyquist = AudioSettings.outputSampleRate * 0.5f;
            int first = Mathf.Clamp(
                Mathf.FloorToInt(minimumFrequency / nyquist * spectrum.Length),
                0,
                spectrum.Length - 1);
            // The last bin is clamped to at least the first, so an inverted or narrow band still
            // averages at least one bin.
            int last = Mathf.Clamp(
                Mathf.CeilToInt(maximumFrequency / nyquist * spectrum.Length),
                first,
                spectrum.Length - 1);

            float sum = 0f;
            for (int i = first; i <= last; i++) sum += spectrum[i];
            float rms = sum / Mathf.Max(1, last - first + 1);
            return Mathf.Clamp01(Mathf.Sqrt(Mathf.Max(0f, rms)) * gain);
        }

        /// <summary>
        /// Resets the behavior context and the comfort settings from the selected profile, then
        /// lays any authoring overrides on top. Randomness and the melody lock are set before the
        /// switch because only some profiles change them.
        /// </summary>
        private void ConfigureRuleContext()
        {
            behaviorContext.globalRandomness = 0.05f;
            behaviorContext.lockMainVoiceOrMelody = true;
            behaviorContext.sceneRadius = sceneRadius;

            comfort.keepLeadVoiceFrontal = true;
            comfort.minimumDistance = 0.9f;
            comfort.maximumDistance = sceneRadius;

            switch (selectedRule)
            {
                case RealSongRuleProfile.VocalFocus:
                    behaviorContext.globalIntensity = 0.8f;
                    behaviorContext.conservativeMode = true;
                    comfort.maxSimultaneousMovingElements = 3;
                    comfort.maxAzimuth = 58f;
                    comfort.maxElevation = 18f;
                    comfort.maxMovementIntensity = 0.42f;
                    comfort.maxMovementSpeed = 2.2f;
                    comfort.maxRandomness = 0.06f;
                    comfort.chorusVocalDrumCoupling = 0f;
                    break;

                case RealSongRuleProfile.BeatDriven:
                    behaviorContext.globalIntensity = 1.10f;
                    behaviorContext.conservativeMode = false;
                    comfort.maxSimultaneousMovingElements = 4;
                    comfort.maxAzimuth = 68f;
                    comfort.maxElevation = 22f;
                    comfort.maxMovementIntensity = 0.68f;
                    comfort.maxMovementSpeed = 3.2f;
                    comfort.maxRandomness = 0.08f;
                    comfort.chorusVocalDrumCoupling = 0f;
                    break;

                case RealSongRuleProfile.Immersive:
                    behaviorContext.globalIntensity = 1.20f;
                    behaviorContext.globalRandomness = 0.12f;
                    behaviorContext.conservativeMode = false;
                    comfort.maxSimultaneousMovingElements = 4;
                    comfort.maxAzimuth = 82f;
                    comfort.maxElevation = 28f;
                    comfort.maxMovementIntensity = 0.78f;
                    comfort.maxMovementSpeed = 3.0f;
                    comfort.maxRandomness = 0.16f;
                    comfort.chorusVocalDrumCoupling = 0f;
                    break;

                case RealSongRuleProfile.GlowStick:
                    behaviorContext.globalIntensity = 0.9f;
                    behaviorContext.globalRandomness = 0f;
                    behaviorContext.conservativeMode = false;
                    behaviorContext.lockMainVoiceOrMelody = false;
                    comfort.maxSimultaneousMovingElements = 4;
                    comfort.maxAzimuth = 72f;
                    comfort.maxElevation = 32f;
                    comfort.maxMovementIntensity = 0.72f;
                    comfort.maxMovementSpeed = 3.0f;
                    comfort.maxRandomness = 0f;
                    comfort.chorusVocalDrumCoupling = 0f;
                    break;

                case RealSongRuleProfile.Comfortable:
                default:
                    behaviorContext.globalIntensity = 0.65f;
                    behaviorContext.conservativeMode = true;
                    comfort.maxSimultaneousMovingElements = 2;
                    comfort.maxAzimuth = 48f;
                    comfort.maxElevation = 14f;
                    comfort.maxMovementIntensity = 0.34f;
                    comfort.maxMovementSpeed = 1.8f;
                    comfort.maxRandomness = 0.03f;
                    comfort.chorusVocalDrumCoupling = 0f;
                    break;
            }

            // Authoring randomness and the melody lock apply only when overrides are enabled. The
            // detail-only mode keeps the profile's randomness but still sets the lock.
            if (!authoringOverridesEnabled) return;
            if (authoringRandomnessEnabled)
                behaviorContext.globalRandomness = authoringRandomness;
            behaviorContext.lockMainVoiceOrMelody = authoringLockMainMelody;

            if (authoringProfileValuesEnabled)
            {
                behaviorContext.globalIntensity = authoringGlobalIntensity;
                behaviorContext.conservativeMode = authoringConservativeMode;
                // Conservative authoring caps the profile to at most 3 moving stems and 0.45
                // movement intensity, and sets maximum randomness to the authoring value capped at
                // 0.05.
                if (authoringConservativeMode)
                {
                    comfort.maxSimultaneousMovingElements = Mathf.Min(comfort.maxSimultaneousMovingElements, 3);
                    comfort.maxMovementIntensity = Mathf.Min(comfort.maxMovementIntensity, 0.45f);
                    comfort.maxRandomness = Mathf.Min(authoringRandomness, 0.05f);
                }
                else
                {
                    // Global intensity 0–2 maps to 0.30–0.90 and can only raise the comfort cap.
                    // At intensity 1 the cap becomes 0.6, which lifts Comfortable's 0.34.
                    float normalizedIntensity = Mathf.Lerp(0.30f, 0.90f, authoringGlobalIntensity / 2f);
                    comfort.maxMovementIntensity = Mathf.Max(comfort.maxMovementIntensity, normalizedIntensity);
                    comfort.maxRandomness = Mathf.Max(comfort.maxRandomness, authoringRandomness);
                }
            }
        }

        /// <summary>
        /// Profile-specific adjustments to a generated behavior: Beat Driven boosts drums, Vocal
        /// Focus pins vocals to the center without motion, and Immersive widens pad, fx, other and
        /// accompaniment roles.
        /// </summary>
        private void ApplyProfileOverrides(MusicState state, SpatialBehavior behavior)
        {
            if (state == null || behavior == null) return;
            string role = !string.IsNullOrEmpty(state.stemRole)
                ? state.stemRole
                : state.instrumentRole;

            if (selectedRule == RealSongRuleProfile.BeatDriven && IsDrumRole(state))
            {
                behavior.movementIntensity *= 1.12f;
                behavior.spread *= 1.08f;
            }
            else if (selectedRule == RealSongRuleProfile.VocalFocus && Contains(role, "vocal"))
            {
                behavior.lockToCenter = true;
                behavior.trajectoryType = TrajectoryType.StaticOffset;
                behavior.movementIntensity = 0f;
                behavior.movementSpeed = 0f;
                behavior.spread = 0f;
            }
            else if (selectedRule == RealSongRuleProfile.Immersive)
            {
                if (Contains(role, "pad") || Contains(role, "fx") || Contains(role, "other") || Contains(role, "accompaniment"))
                {
                    behavior.spread *= 1.30f;
                    behavior.movementIntensity *= 1.20f;
                }
            }

            // Profile adjustments need to flow into the trajectory that the applier consumes.
            if (behavior.trajectory != null)
            {
                behavior.trajectory.type = behavior.trajectoryType;
                behavior.trajectory.radius = behavior.spread;
                behavior.trajectory.intensity = behavior.movementIntensity;
                behavior.trajectory.speed = behavior.movementSpeed;
            }
        }

        /// <summary>
        /// Drives each stem's look from its smoothed energy: scale, color, emission, trail, label
        /// and the center marker's pulse.
        /// </summary>
        private void UpdateVisualAppearance(
            RealSongComponentVisual visual,
            MusicState state,
            SpatialBehavior behavior)
        {
            if (visual == null || visual.visualTransform == null || state == null) return;

            // Active stems scale from 0.72 to 1.45 of their initial scale with energy, and
            // inactive stems shrink to 0.58. Approach to the target is frame-rate independent at a
            // rate of 7.
            float activeScale = state.isActive
                ? Mathf.Lerp(0.72f, 1.45f, visual.smoothedEnergy)
                : 0.58f;

            Vector3 targetScale = visual.initialScale * activeScale;
            visual.visualTransform.localScale = Vector3.Lerp(
                visual.visualTransform.localScale,
                targetScale,
                1f - Mathf.Exp(-7f * Time.deltaTime));

            if (visual.visualRenderer != null)
            {
                visual.visualRenderer.GetPropertyBlock(visual.propertyBlock);
                var color = Color.Lerp(visual.displayColor * 0.25f, visual.displayColor, visual.smoothedEnergy);
                // The color is written under both _BaseColor and _Color, so shaders reading either
                // property name get the value through the property block.
                visual.propertyBlock.SetColor("_BaseColor", color);
                visual.propertyBlock.SetColor("_Color", color);
                visual.propertyBlock.SetColor("_EmissionColor", visual.displayColor * Mathf.Lerp(0.1f, 1.4f, visual.smoothedEnergy));
                visual.visualRenderer.SetPropertyBlock(visual.propertyBlock);
            }

            if (visual.trailRenderer != null)
            {
                // The trail emits only while the stem is active and its behavior has movement
                // intensity above 0.03.
                visual.trailRenderer.emitting = state.isActive &&
                    behavior != null &&
                    behavior.movementIntensity > 0.03f;
                visual.trailRenderer.startColor = new Color(visual.displayColor.r, visual.displayColor.g, visual.displayColor.b, 0.85f);
                visual.trailRenderer.endColor = new Color(visual.displayColor.r, visual.displayColor.g, visual.displayColor.b, 0f);
            }

            if (visual.worldLabel != null)
            {
                visual.worldLabel.text = visual.displayName +
                    (visual.debugMuted ? " [MUTED]" : string.Empty) +
                    "\n" + visual.smoothedEnergy.ToString("0.00");
                if (cachedCamera != null)
                    visual.worldLabel.transform.rotation = cachedCamera.transform.rotation;
            }

            if (visual.centerLinkRenderer != null)
            {
                visual.centerLinkRenderer.SetPosition(0, visual.resolvedCenterWorldPosition);
                visual.centerLinkRenderer.SetPosition(1, visual.visualTransform.position);
            }
            if (visual.centerMarkerTransform != null)
            {
                // The marker pulses between about 0.67 and 1.03 of 0.16 units, offset by the
                // stem's motion phase.
                float pulse = 0.85f + 0.18f * Mathf.Sin(Time.time * 2f + visual.motionPhase);
                visual.centerMarkerTransform.localScale = Vector3.one * 0.16f * pulse;
            }
        }

        /// <summary>
        /// Rebuilds the time, period, seek and status texts at most once per debugRefreshInterval
        /// unless forced. updatingUi is set while the seek slider is written, so SeekNormalized and
        /// SetVolume ignore those values.
        /// </summary>
        private void RefreshDebugUi(bool force)
        {
            if (!force && Time.unscaledTime < nextDebugUpdateTime) return;
            nextDebugUpdateTime = Time.unscaledTime + debugRefreshInterval;
            updatingUi = true;

            if (periodText != null)
                periodText.text = "CURRENT PERIOD  ·  " + currentPeriod;

            if (timeText != null && masterAudioSource != null && masterAudioSource.clip != null)
            {
                timeText.text =
                    FormatTime(currentSongTime) + "  /  " +
                    FormatTime(masterAudioSource.clip.length) +
                    "    estimated BPM " + estimatedBpm.ToString("0.0");
            }

            if (seekSlider != null && masterAudioSource != null && masterAudioSource.clip != null)
            {
                seekSlider.SetValueWithoutNotify(
                    masterAudioSource.clip.length > 0f
                        ? currentSongTime / masterAudioSource.clip.length
                        : 0f);
            }

            BuildComponentStatusText();
            updatingUi = false;
        }

        /// <summary>
        /// Reuses one StringBuilder to write a multi-line status per stem. The f= value always
        /// comes from GetIndependentFrequency, whatever the motion mode.
        /// </summary>
        private void BuildComponentStatusText()
        {
            if (componentStatusText == null) return;

            statusBuilder.Length = 0;
            statusBuilder.AppendLine("AUDIBLE SEPARATED STEM STATUS");
            statusBuilder.AppendLine("Four synchronized 3D sources; original master is muted.");
            if (availableSongs != null && availableSongs.Length > 0)
            {
                int ensuredIndex = Mathf.Clamp(
                    selectedSongIndex,
                    0,
                    availableSongs.Length - 1);
                var selectedSong = availableSongs[ensuredIndex];
                statusBuilder.Append("Song: ");
                statusBuilder.AppendLine(
                    selectedSong != null ? selectedSong.displayName : "Unavailable");
                statusBuilder.Append("Analysis: ");
                statusBuilder.AppendLine(analysis != null ? analysis.analysisId : "--");
            }
            statusBuilder.AppendLine();

            for (int i = 0; i < componentVisuals.Length; i++)
            {
                var visual = componentVisuals[i];
                var state = states[i];
                var behavior = behaviors[i];

                statusBuilder.Append(visual != null ? visual.displayName.ToUpperInvariant() : "UNBOUND");
                statusBuilder.Append("  ");
                statusBuilder.Append(visual != null && visual.debugMuted ? "MUTED " : "AUD ");
                statusBuilder.Append(state != null && state.isActive ? "ACT " : "REST ");
                statusBuilder.Append(" E=");
                statusBuilder.Append(visual != null ? visual.smoothedEnergy.ToString("0.00") : "--");
                statusBuilder.Append(" T=");
                statusBuilder.Append(visual != null ? visual.motionMode.ToString() : "--");
                statusBuilder.Append(" I=");
                statusBuilder.Append(visual != null ? visual.localIntensity.ToString("0.00") : "--");
                statusBuilder.Append(" speed=");
                statusBuilder.Append(visual != null ? visual.motionSpeed.ToString("0.00") : "--");
                statusBuilder.AppendLine("×");
                statusBuilder.Append("  evo=");
                statusBuilder.Append(visual != null ? visual.speedEvolution.ToString() : "--");
                statusBuilder.Append(" sync=");
                statusBuilder.Append(visual != null ? visual.correlationMode.ToString() : "--");
                statusBuilder.Append(" rate=");
                statusBuilder.Append(visual != null ? visual.currentSpeedMultiplier.ToString("0.00") : "--");
                statusBuilder.Append(" f=");
                statusBuilder.Append(visual != null ? GetIndependentFrequency(visual.elementId, i).ToString("0.000") : "--");
                statusBuilder.Append("Hz");
                if (visual != null && visual.motionMode == RealSongComponentMotionMode.Policy)
                {
                    statusBuilder.Append(" policy=");
                    statusBuilder.Append(behavior != null ? behavior.trajectoryType.ToString() : "--");
                }
                statusBuilder.Append(" az=");
                statusBuilder.Append(behavior != null ? behavior.azimuth.ToString("0") : "--");
                statusBuilder.Append("°  d=");
                statusBuilder.Append(behavior != null ? behavior.distance.ToString("0.0") : "--");
                statusBuilder.Append("  3D=");
                statusBuilder.Append(visual != null && visual.stemAudioSource != null
                    ? visual.stemAudioSource.spatialBlend.ToString("0.00")
                    : "--");
                statusBuilder.AppendLine();
                statusBuilder.Append("  center=");
                statusBuilder.Append(visual != null ? visual.centerMode.ToString() : "--");
                if (visual != null && stageOrigin != null)
                {
                    Vector3 localCenter = stageOrigin.InverseTransformPoint(visual.resolvedCenterWorldPosition);
                    statusBuilder.Append(" xyz=(");
                    statusBuilder.Append(localCenter.x.ToString("0.0"));
                    statusBuilder.Append(",");
                    statusBuilder.Append(localCenter.y.ToString("0.0"));
                    statusBuilder.Append(",");
                    statusBuilder.Append(localCenter.z.ToString("0.0"));
                    statusBuilder.Append(")");
                }
                statusBuilder.AppendLine();
            }

            statusBuilder.AppendLine();
            statusBuilder.Append("Motion budget: ");
            statusBuilder.Append(comfort.maxSimultaneousMovingElements);
            statusBuilder.Append("    spectral flux: ");
            statusBuilder.Append(spectralFlux.ToString("0.00"));

            componentStatusText.text = statusBuilder.ToString();
        }

        /// <summary>
        /// Picks the profile's description and then appends a shared note about per-stem controls.
        /// </summary>
        private void RefreshRuleDescription()
        {
            if (ruleDescriptionText == null) return;

            switch (selectedRule)
            {
                case RealSongRuleProfile.VocalFocus:
                    ruleDescriptionText.text = "Vocal Focus · frontal lead, restrained accompaniment, lyric clarity.";
                    break;
                case RealSongRuleProfile.BeatDriven:
                    ruleDescriptionText.text = "Beat Driven · layered drum motion on an independent clock; no beat-impulse distance pumping.";
                    break;
                case RealSongRuleProfile.Immersive:
                    ruleDescriptionText.text = "Immersive · wider instrument field and all four stems may move.";
                    break;
                case RealSongRuleProfile.GlowStick:
                    ruleDescriptionText.text = "Glow Stick · initializes all stems to one eight-beat x–y swing around the receiver. Each stem can then be edited independently.";
                    break;
                case RealSongRuleProfile.Comfortable:
                default:
                    ruleDescriptionText.text = "Comfortable · two moving objects, low speed and narrow frontal stage.";
                    break;
            }

            ruleDescriptionText.text += "  Per-stem intensity, speed, trajectory and speed evolution remain user-controlled.";
        }

        /// <summary>
        /// The label reads "Pause" only while playback is running; stopped and paused both show
        /// "Play".
        /// </summary>
        private void UpdatePlayPauseLabel()
        {
            if (playPauseButtonText != null)
                playPauseButtonText.text = hasStarted && !isPaused ? "Pause" : "Play";
        }

        private bool ValidateSeparatedStems(out string reason)
        {
            return playbackSession.ValidateSeparatedStems(out reason);
        }

        /// <summary>
        /// Schedules every stem from the given song time. The returned DSP time becomes the anchor
        /// that Update subtracts to get currentSongTime, so it must be refreshed on every start,
        /// resume and seek.
        /// </summary>
        private void ScheduleStemSources(float startTime)
        {
            playbackAnchorDspTime = playbackSession.Schedule(startTime, schedulingLeadTime);
            currentSongTime = startTime;
            hasStarted = true;
            isPaused = false;
        }

        private void StopStemSources()
        {
            playbackSession.Stop();
        }

        private void ApplyStemVolumes()
        {
            playbackSession.ApplyVolumes(masterVolume);
        }

        /// <summary>
        /// With the spatial preview off, every stem source is set to fully 2D with centered pan.
        /// Otherwise the session applies its own spatial settings.
        /// </summary>
        private void ApplyStemSpatialization()
        {
            if (spatialPreviewEnabled)
            {
                playbackSession.ApplySpatialization();
                return;
            }

            if (componentVisuals == null)
                return;

            for (int index = 0; index < componentVisuals.Length; index++)
            {
                var visual = componentVisuals[index];
                var source = visual?.stemAudioSource;
                if (source == null)
                    continue;

                source.spatialBlend = 0f;
                source.panStereo = 0f;
            }
        }

        /// <summary>
        /// Runs every frame to bring the rule dropdown back in line with selectedRule after
        /// selectedRule is changed outside the dropdown, without firing SetRuleProfile.
        /// </summary>
        private void SyncRuleDropdown()
        {
            if (ruleDropdown != null && ruleDropdown.value != (int)selectedRule)
                ruleDropdown.SetValueWithoutNotify((int)selectedRule);
        }

        /// <summary>
        /// A stem counts as drums when its stem role, or its instrument role if the stem role is
        /// empty, contains "drum", "percussion" or "kick", ignoring case.
        /// </summary>
        private static bool IsDrumRole(MusicState state)
        {
            if (state == null) return false;
            string role = !string.IsNullOrEmpty(state.stemRole)
                ? state.stemRole
                : state.instrumentRole;
            return Contains(role, "drum") ||
                   Contains(role, "percussion") ||
                   Contains(role, "kick");
        }

        /// <summary>
        /// Converts spherical stage coordinates to world space, with azimuth 0 facing the origin's
        /// +Z and 90° facing +X. Azimuth 90, elevation 30 and distance 2 give local (1.73, 1, 0).
        /// </summary>
        private static Vector3 ToStagePosition(
            Transform origin,
            float azimuth,
            float elevation,
            float distance)
        {
            float azimuthRadians = azimuth * Mathf.Deg2Rad;
            float elevationRadians = elevation * Mathf.Deg2Rad;
            float horizontalDistance = Mathf.Cos(elevationRadians) * distance;
            Vector3 localPosition = new Vector3(
                Mathf.Sin(azimuthRadians) * horizontalDistance,
                Mathf.Sin(elevationRadians) * distance,
                Mathf.Cos(azimuthRadians) * horizontalDistance);
            return origin.TransformPoint(localPosition);
        }

        /// <summary>
        /// Whole seconds as mm:ss, with negative times clamped to 0. For example, 125.7 s shows as
        /// 02:05.
        /// </summary>
        private static string FormatTime(float seconds)
        {
            int totalSeconds = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return (totalSeconds / 60).ToString("00") + ":" + (totalSeconds % 60).ToString("00");
        }

        /// <summary>
        /// Case-insensitive substring test that returns false for a null or empty value.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return !string.IsNullOrEmpty(value) &&
                   value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }


        /// <summary>
        /// The master source holds the first stem's clip and serves as the time and length
        /// reference for the song.
        /// </summary>
        [Header("Song and analysis")]

        public AudioSource masterAudioSource;

        /// <summary>
        /// The analysis JSON asset of the currently bound song, replaced on each bind and cleared
        /// by ClearBoundSong.
        /// </summary>
        public TextAsset analysisJson;

        /// <summary>
        /// Position in availableSongs, clamped through the catalog before every bind.
        /// </summary>
        public int selectedSongIndex;

        /// <summary>
        /// Frame for stage positions, the local motion axes and custom centers. When it is unset,
        /// this component's own transform is used, and the status text omits center coordinates.
        /// </summary>
        public Transform stageOrigin;

        /// <summary>
        /// Profile read by ConfigureRuleContext and ApplyProfileOverrides on every evaluation.
        /// Changing it through SetRuleProfile also resets each stem's motion settings.
        /// </summary>
        [Header("Rule controls")]

        public RealSongRuleProfile selectedRule;

        [Header("Stage presentation")]

        public Transform receiverVisual;

        public TextMesh receiverLabel;

        [Header("UI")]

        public Text songTitleText;

        public Text periodText;

        public Text timeText;

        public Text ruleDescriptionText;

        public Text componentStatusText;

        public Button playPauseButton;

        public Text playPauseButtonText;

        public Button restartButton;

        public Dropdown songDropdown;

        public Dropdown ruleDropdown;

        public Slider volumeSlider;

        public Slider seekSlider;

        public RealSongCustomTrajectoryEditor customTrajectoryEditor;

        public RealSongCustomTrajectoryManagerPage customTrajectoryManager;

        public SpatialSongPerformanceRecorder performanceRecorder;

        /// <summary>
        /// Runtime song list. AddOrReplaceRuntimeSong replaces the array as a whole, and the
        /// catalog wrapper must be rebuilt after every change.
        /// </summary>
        public RealSongCatalogEntry[] availableSongs = new RealSongCatalogEntry[0];

        /// <summary>
        /// Saved trajectories, referenced by each visual's activeCustomTrajectoryIndex. Inserts and
        /// deletes must renumber those indices.
        /// </summary>
        public RealSongCustomTrajectoryData[] customTrajectoryLibrary = new RealSongCustomTrajectoryData[0];

        /// <summary>
        /// One entry per stem. Index order decides the profile motion mappings, and the master clip
        /// comes from entry 0.
        /// </summary>
        public RealSongComponentVisual[] componentVisuals = new RealSongComponentVisual[0];

        public bool playOnStart = true;

        /// <summary>
        /// Delay passed to the session when scheduling, limited to 0.02–0.5 s by OnValidate.
        /// </summary>
        [Range(0.02f, 0.5f)]
        public float schedulingLeadTime = 0.08f;

        [Range(0f, 1f)]
        public float masterVolume = 0.8f;

        /// <summary>
        /// Scales motion amplitude, glow-stick length and the comfort maximum distance. OnValidate
        /// keeps it at 1 or more.
        /// </summary>
        public float sceneRadius = 4.0f;

        /// <summary>
        /// Number of spectrum bins, a power of two between 256 and 2048. It is read only when
        /// AllocateRuntimeState sizes the buffers.
        /// </summary>
        [Header("Spectrum")]

        [Range(256, 2048)]
        public int spectrumSize = 1024;

        public FFTWindow fftWindow = FFTWindow.BlackmanHarris;

        /// <summary>
        /// Rate of the exponential energy smoothing in BlendLiveSpectrum. Higher values follow the
        /// live spectrum faster.
        /// </summary>
        public float energySmoothing = 9f;

        public float debugRefreshInterval = 0.1f;

        /// <summary>
        /// Song position in seconds. While playing, Update derives it from the DSP anchor, and
        /// pauses, seeks and song switches set it directly.
        /// </summary>
        public float currentSongTime;

        [Header("Runtime status")]

        public string currentPeriod = "--";

        public float estimatedBpm;

        public bool isPaused;

        public bool spatialPreviewEnabled = true;

        private readonly RuleBasedMusicSpatialBehaviorGenerator behaviorGenerator = new RuleBasedMusicSpatialBehaviorGenerator();

        private readonly RuleBasedSpatialMusicCoordinator coordinator = new RuleBasedSpatialMusicCoordinator();

        private readonly SpatialBehaviorContext behaviorContext = new SpatialBehaviorContext();

        private readonly SpatialMusicComfortSettings comfort = new SpatialMusicComfortSettings();

        /// <summary>
        /// Owns scheduling, stopping, volume, spatialization and validation of the stem sources,
        /// and must be configured before any of those calls.
        /// </summary>
        private readonly SpatialMusicStemPlaybackSession playbackSession = new SpatialMusicStemPlaybackSession();

        private readonly StringBuilder statusBuilder = new StringBuilder(1024);

        private ISpatialMusicSongCatalog songCatalog;

        private MusicArrangementAnalysis analysis;

        private MusicElementTrack[] tracks = new MusicElementTrack[0];

        private MusicState[] states = new MusicState[0];

        private SpatialBehavior[] behaviors = new SpatialBehavior[0];

        private SpatialBehaviorApplier[] appliers = new SpatialBehaviorApplier[0];

        private MusicAnalysisEvaluator evaluator;

        /// <summary>
        /// Shared scratch buffer overwritten for each stem during evaluation. previousSpectrum
        /// holds only the drums stem's last capture for flux.
        /// </summary>
        private float[] spectrum = new float[0];

        private float[] previousSpectrum = new float[0];

        private float spectralFlux;

        private float nextDebugUpdateTime;

        /// <summary>
        /// False until Initialize completes. Update and the rule and authoring setters check it
        /// before evaluating.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// True only while RefreshDebugUi writes the UI, so the slider handlers ignore those
        /// values.
        /// </summary>
        private bool updatingUi;

        private bool hasStarted;

        private bool authoringProfileValuesEnabled = true;

        private bool authoringRandomnessEnabled = true;

        /// <summary>
        /// DSP time corresponding to song time 0, set each time the stems are scheduled.
        /// </summary>
        private double playbackAnchorDspTime;

        private Camera cachedCamera;

        private Transform cachedAudioListener;

        /// <summary>
        /// Off until an authoring call arrives. ConfigureRuleContext then layers the authoring
        /// values below over the profile.
        /// </summary>
        private bool authoringOverridesEnabled;

        private float authoringGlobalIntensity = 0.65f;

        private float authoringRandomness = 0.03f;

        private bool authoringConservativeMode = true;

        private bool authoringLockMainMelody = true;
    }
}
