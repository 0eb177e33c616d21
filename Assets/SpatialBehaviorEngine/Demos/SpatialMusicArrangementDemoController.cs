/*
 * Drives a set of SpatialBehaviorApplier objects from music stem states every frame. It reads
 * states from stateGenerator, copies the global settings into one shared context, asks a
 * rule-based generator for a behavior per stem, swaps in the active preset's trajectory type, pins
 * the behavior to the applier's starting position, and hands it to the applier. Selecting a
 * preset, through an index change or the IMGUI buttons, overwrites the global settings. Before
 * each frame's update, settings are compared with a snapshot and changes are recorded through a
 * PreferenceLogger, along with preset selections and accept/reject decisions; the snapshot is then
 * refreshed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.Demos
{
    /// <summary>
    /// Demo controller for Spatial Music Arrangement.
    /// </summary>
    public class SpatialMusicArrangementDemoController : MonoBehaviour
    {
        /// <summary>
        /// Paired with the generator's states by index. If left empty, Start fills it with the
        /// active appliers found in the scene. Only the first min(appliers, states) entries are
        /// driven each frame.
        /// </summary>
        public SpatialBehaviorApplier[] appliers = new SpatialBehaviorApplier[0];
        public MockMusicStemStateGenerator stateGenerator;
        /// <summary>
        /// OnValidate and ApplySelectedPreset keep this at zero or above; every frame it is copied
        /// into the shared context.
        /// </summary>
        public float globalIntensity = 1f;
        public float globalRandomness = 0.25f;
        public bool conservativeMode;
        public bool lockMainVoiceOrMelody = true;
        public float sceneRadius = 4f;
        /// <summary>
        /// Update compares this with appliedPresetIndex, and a difference applies the preset.
        /// GetSelectedPreset clamps it into the array's range.
        /// </summary>
        public int selectedPresetIndex;
        public SpatialBehaviorPreset[] presets = new SpatialBehaviorPreset[0];
        public bool applyPresetOnStart = true;
        public bool logPreferenceEvents = true;
        public PreferenceLogger preferenceLogger;
        /// <summary>
        /// A float setting must differ from the snapshot by more than this to be logged. Because
        /// the snapshot is refreshed every frame, small per-frame steps never add up: with 0.01,
        /// moving intensity by 0.005 per frame logs nothing.
        /// </summary>
        public float preferenceChangeThreshold = 0.01f;
        public bool showRuntimeOverlay = true;
        public Text debugText;
        public bool showDebugTextInRuntimeOverlay;
        /// <summary>
        /// Measured in unscaled seconds; 0 rebuilds the debug text every frame.
        /// </summary>
        public float debugTextRefreshInterval = 0.2f;

        private readonly RuleBasedMusicSpatialBehaviorGenerator behaviorGenerator =
            new RuleBasedMusicSpatialBehaviorGenerator();
        /// <summary>
        /// One instance reused for every stem, refilled at the start of each frame's stem loop.
        /// </summary>
        private readonly SpatialBehaviorContext behaviorContext = new SpatialBehaviorContext();
        /// <summary>
        /// Applier positions captured in Start, index-aligned with appliers; slots for null
        /// appliers stay at Vector3.zero.
        /// </summary>
        private Vector3[] initialCenters = new Vector3[0];
        private float demoStartTime;
        private string debugTextValue = "Spatial Music Arrangement Demo";
        /// <summary>
        /// -1 means nothing applied yet. Start sets it to the selected index either way.
        /// </summary>
        private int appliedPresetIndex = -1;
        /// <summary>
        /// Null means manual mode: no trajectory overrides, the display name "Manual", and reset
        /// falls back to built-in defaults.
        /// </summary>
        private SpatialBehaviorPreset activePreset;
        private float lastLoggedGlobalIntensity;
        private float lastLoggedGlobalRandomness;
        private float lastLoggedSceneRadius;
        private bool lastLoggedConservativeMode;
        private bool lastLoggedLockMainVoiceOrMelody;
        /// <summary>
        /// False until the first capture, so the first logging pass only records values and logs
        /// nothing.
        /// </summary>
        private bool hasPreferenceSnapshot;
        private float nextDebugTextUpdateTime;

        private void Start()
        {
            // Every behavior and trajectory receives this same start time rather than the current
            // frame time.
            demoStartTime = Time.time;
            ConfigureAppliers();
            ConfigurePreferenceLogger();

            // Without applying, the selection is still marked as applied. This keeps Update's
            // change check from applying the preset on the first frame.
            if (applyPresetOnStart)
            {
                ApplySelectedPreset();
            }
            else
            {
                appliedPresetIndex = selectedPresetIndex;
            }
        }

        /// <summary>
        /// Clamps inspector edits to the same ranges used when presets are applied.
        /// </summary>
        private void OnValidate()
        {
            globalIntensity = Mathf.Max(0.0f, globalIntensity);
            globalRandomness = Mathf.Clamp01(globalRandomness);
            sceneRadius = Mathf.Max(0.0f, sceneRadius);
            selectedPresetIndex = Mathf.Max(0, selectedPresetIndex);
            preferenceChangeThreshold = Mathf.Max(0.0f, preferenceChangeThreshold);
            debugTextRefreshInterval = Mathf.Max(0.0f, debugTextRefreshInterval);
        }

        private void Update()
        {
            if (stateGenerator == null || appliers == null)
            {
                return;
            }

            // The preset is applied before change logging. Its snapshot absorbs the values the
            // preset wrote, so they are not logged as manual edits.
            ApplySelectedPresetIfChanged();
            LogPreferenceChangesIfNeeded();

            MusicState[] states = stateGenerator.GetCurrentStates();
            // Surplus appliers or states are ignored for this frame.
            int stateCount = Mathf.Min(appliers.Length, states.Length);

            behaviorContext.globalIntensity = globalIntensity;
            behaviorContext.globalRandomness = globalRandomness;
            behaviorContext.conservativeMode = conservativeMode;
            behaviorContext.lockMainVoiceOrMelody = lockMainVoiceOrMelody;
            behaviorContext.sceneRadius = sceneRadius;
            behaviorContext.time = Time.time;

            for (int i = 0; i < stateCount; i++)
            {
                ApplyStemBehavior(appliers[i], states[i], behaviorContext, GetCenter(i, appliers[i]));
            }

            UpdateDebugText(states);
        }

        public void SelectPreset(int presetIndex)
        {
            // Only the lower bound is enforced here; GetSelectedPreset clamps the upper one. For
            // example, 7 with three presets becomes 2.
            selectedPresetIndex = Mathf.Max(0, presetIndex);
            ApplySelectedPreset();
        }

        public void NextPreset()
        {
            if (presets == null || presets.Length == 0)
            {
                return;
            }

            // Wraps around: index 2 of three presets goes to 0.
            selectedPresetIndex = (selectedPresetIndex + 1) % presets.Length;
            ApplySelectedPreset();
        }

        /// <summary>
        /// With no presets, switches to manual mode but leaves the current settings as they are.
        /// Otherwise it copies the preset's clamped values, logs the selection, and snapshots so
        /// the copied values are not reported as manual changes.
        /// </summary>
        public void ApplySelectedPreset()
        {
            SpatialBehaviorPreset preset = GetSelectedPreset();
            if (preset == null)
            {
                activePreset = null;
                appliedPresetIndex = selectedPresetIndex;
                return;
            }

            globalIntensity = Mathf.Max(0.0f, preset.globalIntensity);
            globalRandomness = Mathf.Clamp01(preset.globalRandomness);
            conservativeMode = preset.conservativeMode;
            lockMainVoiceOrMelody = preset.lockMainVoiceOrMelody;
            sceneRadius = Mathf.Max(0.0f, preset.sceneRadius);
            activePreset = preset;
            appliedPresetIndex = selectedPresetIndex;

            LogPresetSelected(preset);
            CapturePreferenceSnapshot();
        }

        /// <summary>
        /// Only records an event; settings are left unchanged.
        /// </summary>
        public void AcceptCurrentBehaviorSettings()
        {
            if (preferenceLogger != null && logPreferenceEvents)
            {
                preferenceLogger.LogBehaviorAccepted(
                    "SpatialMusicArrangement",
                    GetPresetDisplayName(),
                    CreatePreferenceSummary());
            }
        }

        public void RejectAndResetBehaviorSettings()
        {
            // Logged before resetting, so the summary holds the rejected values.
            if (preferenceLogger != null && logPreferenceEvents)
            {
                preferenceLogger.LogBehaviorRejected(
                    "SpatialMusicArrangement",
                    GetPresetDisplayName(),
                    CreatePreferenceSummary());
            }

            // With a preset active, reset means re-applying it, which also logs another preset
            // selection.
            if (activePreset != null)
            {
                ApplySelectedPreset();
                return;
            }

            // Manual-mode defaults, matching the field initialisers.
            globalIntensity = 1.0f;
            globalRandomness = 0.25f;
            conservativeMode = false;
            lockMainVoiceOrMelody = true;
            sceneRadius = 4.0f;
            CapturePreferenceSnapshot();
        }

        public void ExportPreferenceEvents()
        {
            if (preferenceLogger != null)
            {
                preferenceLogger.ExportToDefaultPath(true);
            }
        }

        private void ConfigureAppliers()
        {
            if (appliers == null || appliers.Length == 0)
            {
                // Used only when nothing was assigned in the inspector.
                appliers = FindObjectsByType<SpatialBehaviorApplier>(FindObjectsInactive.Exclude);
            }

            // Sized to match appliers so GetCenter can index it directly.
            initialCenters = new Vector3[appliers.Length];
            for (int i = 0; i < appliers.Length; i++)
            {
                if (appliers[i] == null)
                {
                    continue;
                }

                // Set to false on every non-null applier this controller drives.
                appliers[i].autoApplyFallbackBehavior = false;
                initialCenters[i] = appliers[i].transform.position;
            }
        }

        private void ConfigurePreferenceLogger()
        {
            if (preferenceLogger == null)
            {
                preferenceLogger = FindAnyObjectByType<PreferenceLogger>();
            }
        }

        /// <summary>
        /// Order matters. The preset override runs before position and start time are forced to the
        /// captured center and demo start, and ClampValues runs last so every change is clamped.
        /// </summary>
        private void ApplyStemBehavior(
            SpatialBehaviorApplier applier,
            MusicState state,
            SpatialBehaviorContext context,
            Vector3 center)
        {
            if (applier == null || state == null)
            {
                return;
            }

            // A fresh behavior is generated per stem every frame from the shared context.
            SpatialBehavior behavior = behaviorGenerator.Generate(state, context);
            ApplyPresetTrajectoryPreference(behavior, state);
            behavior.position = center;
            behavior.startTime = demoStartTime;

            if (behavior.trajectory != null)
            {
                behavior.trajectory.center = center;
                behavior.trajectory.startTime = demoStartTime;
            }

            behavior.ClampValues();
            applier.ApplyBehavior(behavior, Time.time);
        }

        /// <summary>
        /// Returns the captured starting position when one exists. Otherwise it falls back to the
        /// applier's current position, or the origin for a null applier.
        /// </summary>
        private Vector3 GetCenter(int index, SpatialBehaviorApplier applier)
        {
            if (initialCenters != null && index >= 0 && index < initialCenters.Length)
            {
                return initialCenters[index];
            }

            return applier != null ? applier.transform.position : Vector3.zero;
        }

        private void ApplySelectedPresetIfChanged()
        {
            if (selectedPresetIndex != appliedPresetIndex)
            {
                ApplySelectedPreset();
            }
        }

        /// <summary>
        /// When logging is off, the snapshot is still refreshed, so edits made meanwhile are
        /// absorbed and not reported after logging is re-enabled.
        /// </summary>
        private void LogPreferenceChangesIfNeeded()
        {
            if (preferenceLogger == null || !logPreferenceEvents)
            {
                CapturePreferenceSnapshot();
                return;
            }

            if (!hasPreferenceSnapshot)
            {
                CapturePreferenceSnapshot();
                return;
            }

            string presetName = GetPresetDisplayName();

            // An intensity change produces two events: a dedicated one and a generic
            // manual-parameter one.
            if (Mathf.Abs(globalIntensity - lastLoggedGlobalIntensity) > preferenceChangeThreshold)
            {
                preferenceLogger.LogGlobalIntensityChanged(globalIntensity);
                preferenceLogger.LogManualParameterChanged("globalIntensity", globalIntensity, presetName);
            }

            if (Mathf.Abs(globalRandomness - lastLoggedGlobalRandomness) > preferenceChangeThreshold)
            {
                preferenceLogger.LogManualParameterChanged("globalRandomness", globalRandomness, presetName);
            }

            if (Mathf.Abs(sceneRadius - lastLoggedSceneRadius) > preferenceChangeThreshold)
            {
                preferenceLogger.LogManualParameterChanged("sceneRadius", sceneRadius, presetName);
            }

            // Boolean settings log on any difference, with no threshold.
            if (conservativeMode != lastLoggedConservativeMode)
            {
                preferenceLogger.LogConservativeModeToggled(conservativeMode);
                preferenceLogger.LogManualParameterChanged("conservativeMode", conservativeMode, presetName);
            }

            if (lockMainVoiceOrMelody != lastLoggedLockMainVoiceOrMelody)
            {
                preferenceLogger.LogLockMainMelodyToggled(lockMainVoiceOrMelody);
                preferenceLogger.LogManualParameterChanged("lockMainVoiceOrMelody", lockMainVoiceOrMelody, presetName);
            }

            // Refreshed after comparing, so each change is reported once.
            CapturePreferenceSnapshot();
        }

        private void CapturePreferenceSnapshot()
        {
            lastLoggedGlobalIntensity = globalIntensity;
            lastLoggedGlobalRandomness = globalRandomness;
            lastLoggedSceneRadius = sceneRadius;
            lastLoggedConservativeMode = conservativeMode;
            lastLoggedLockMainVoiceOrMelody = lockMainVoiceOrMelody;
            hasPreferenceSnapshot = true;
        }

        private void LogPresetSelected(SpatialBehaviorPreset preset)
        {
            if (preferenceLogger == null || !logPreferenceEvents || preset == null)
            {
                return;
            }

            preferenceLogger.LogPresetSelected(GetPresetDisplayName(), selectedPresetIndex);
        }

        private SpatialBehaviorPreset GetSelectedPreset()
        {
            if (presets == null || presets.Length == 0)
            {
                return null;
            }

            // Writes the clamped index back, so the stored selection always names a real preset
            // when any exist.
            int index = Mathf.Clamp(selectedPresetIndex, 0, presets.Length - 1);
            selectedPresetIndex = index;
            return presets[index];
        }

        private void ApplyPresetTrajectoryPreference(SpatialBehavior behavior, MusicState state)
        {
            if (activePreset == null || behavior == null || state == null)
            {
                return;
            }

            // Uses stemRole when set, otherwise instrumentRole.
            string role = !string.IsNullOrEmpty(state.stemRole) ? state.stemRole : state.instrumentRole;
            // Passes the generated type as the fallback, so roles without a preference keep it.
            TrajectoryType preferredType = activePreset.GetPreferredTrajectoryForRole(role, behavior.trajectoryType);

            if (preferredType == behavior.trajectoryType)
            {
                return;
            }

            behavior.trajectoryType = preferredType;
            // Both the behavior and its trajectory object carry the type, so both are updated.
            if (behavior.trajectory != null)
            {
                behavior.trajectory.type = preferredType;
            }
        }

        private void UpdateDebugText(MusicState[] states)
        {
            // Uses unscaled time, so refresh continues when Time.timeScale is zero.
            if (debugTextRefreshInterval > 0.0f && Time.unscaledTime < nextDebugTextUpdateTime)
            {
                return;
            }

            nextDebugTextUpdateTime = Time.unscaledTime + debugTextRefreshInterval;

            // A null generator is shown as "--" and 0 BPM.
            string section = stateGenerator != null ? stateGenerator.currentSection : "--";
            float bpm = stateGenerator != null ? stateGenerator.bpm : 0.0f;
            // Beat and bar phase come from the first state only; an empty or null first state
            // shows 0.
            float beatPhase = states != null && states.Length > 0 && states[0] != null
                ? states[0].beatPhase
                : 0.0f;
            float barPhase = states != null && states.Length > 0 && states[0] != null
                ? states[0].barPhase
                : 0.0f;

            // Stored even without a Text target, because OnGUI can draw it in its own box.
            debugTextValue =
                "Spatial Music Arrangement Demo\n" +
                "Preset: " + GetPresetDisplayName() + "\n" +
                "BPM: " + bpm.ToString("0.0") + "\n" +
                "Section: " + section + "\n" +
                "Beat Phase: " + beatPhase.ToString("0.00") + "\n" +
                "Bar Phase: " + barPhase.ToString("0.00") + "\n" +
                "Global Intensity: " + globalIntensity.ToString("0.00") + "\n" +
                "Randomness: " + globalRandomness.ToString("0.00") + "\n" +
                "Conservative: " + conservativeMode + "\n" +
                "Lock Melody: " + lockMainVoiceOrMelody + "\n" +
                "Preference Events: " + GetPreferenceEventCount();

            if (debugText != null)
            {
                debugText.text = debugTextValue;
            }
        }

        private void OnGUI()
        {
            if (!showRuntimeOverlay)
            {
                return;
            }

            // The full text box is drawn when requested or when no Text is assigned. Otherwise
            // only a smaller panel is drawn behind the buttons.
            if (showDebugTextInRuntimeOverlay || debugText == null)
            {
                GUI.Box(new Rect(12.0f, 12.0f, 320.0f, 310.0f), debugTextValue);
            }
            else
            {
                GUI.Box(new Rect(12.0f, 226.0f, 300.0f, 116.0f), "Preference Controls");
            }

            // The Next Preset button appears only when presets exist.
            if (presets != null && presets.Length > 0 &&
                GUI.Button(new Rect(20.0f, 250.0f, 140.0f, 24.0f), "Next Preset"))
            {
                NextPreset();
            }

            if (GUI.Button(new Rect(20.0f, 278.0f, 140.0f, 24.0f), "Accept/Save"))
            {
                AcceptCurrentBehaviorSettings();
            }

            if (GUI.Button(new Rect(170.0f, 278.0f, 120.0f, 24.0f), "Reject/Reset"))
            {
                RejectAndResetBehaviorSettings();
            }

            // The export button appears only when a logger is present.
            if (preferenceLogger != null &&
                GUI.Button(new Rect(20.0f, 306.0f, 140.0f, 24.0f), "Export Events"))
            {
                ExportPreferenceEvents();
            }
        }

        /// <summary>
        /// Prefers the preset's presetName and falls back to the asset's object name.
        /// </summary>
        private string GetPresetDisplayName()
        {
            if (activePreset == null)
            {
                return "Manual";
            }

            if (!string.IsNullOrEmpty(activePreset.presetName))
            {
                return activePreset.presetName;
            }

            return activePreset.name;
        }

        private int GetPreferenceEventCount()
        {
            return preferenceLogger != null ? preferenceLogger.Count : 0;
        }

        /// <summary>
        /// Builds a one-line text of the current settings, each number formatted to two decimals,
        /// for accept and reject events.
        /// </summary>
        private string CreatePreferenceSummary()
        {
            return "Preference parameters only; no raw audio or copyrighted content. " +
                   "intensity=" + globalIntensity.ToString("0.00") +
                   ", randomness=" + globalRandomness.ToString("0.00") +
                   ", conservative=" + conservativeMode +
                   ", lockMelody=" + lockMainVoiceOrMelody +
                   ", sceneRadius=" + sceneRadius.ToString("0.00");
        }
    }
}
