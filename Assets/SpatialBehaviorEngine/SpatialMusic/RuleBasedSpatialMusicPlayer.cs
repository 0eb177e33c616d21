/*
 * Runs one spatial-music performance at runtime. Initialize parses the analysis JSON and links
 * each stem binding to an analyzed element by its id. Playback starts all stem AudioSources on a
 * shared DSP time. After that, Update derives song time from the DSP clock each frame. The
 * evaluator turns that time into a musical state per stem, the generator turns each state into a
 * spatial behavior, and the coordinator adjusts all behaviors together. Each behavior's angles and
 * distance become a world position around the stage origin, which goes to the binding's applier.
 * The boundTracks, states and behaviors arrays are indexed in step with stemBindings. Transport
 * calls keep playbackAnchorDspTime set so that dspTime minus the anchor gives song time.
 */
using UnityEngine;

namespace SpatialBehaviorEngine.SpatialMusic
{
    /// <summary>
    /// Orchestrates one loaded sample per separated musical element, analysis
    /// evaluation and deterministic spatial rules. Loading and editing remain
    /// outside this runtime component.
    /// </summary>
    [DisallowMultipleComponent]
    public class RuleBasedSpatialMusicPlayer : MonoBehaviour
    {
        /// <summary>
        /// The order matters: index i here matches index i in boundTracks, states and behaviors.
        /// </summary>
        [Tooltip("Bindings from analysis elementId values to separated stem AudioSources.")]
        public SpatialMusicStemBinding[] stemBindings = new SpatialMusicStemBinding[0];

        [Header("Analyzed arrangement")]
        [Tooltip("JSON matching MusicArrangementAnalysis. See the synthetic example in this demo.")]
        public TextAsset analysisJson;

        [Header("Spatial stage")]
        [Tooltip("Stable world-space stage origin. Defaults to this transform.")]
        public Transform stageOrigin;
        [Tooltip("Optional shared behavior preset.")]
        public SpatialBehaviorPreset preset;
        [Tooltip("Enable only when a compatible spatializer is configured in Unity Audio settings.")]
        public bool useConfiguredSpatializer;

        [Header("Playback")]
        public bool playOnStart = true;
        public bool loop = true;
        [Tooltip("Small DSP scheduling lead time used to start all stems together.")]
        public float schedulingLeadTime = 0.1f;

        /// <summary>
        /// These settings are copied into the behavior context on every evaluation. A preset, if
        /// assigned, overwrites them during Initialize.
        /// </summary>
        public float globalIntensity = 1f;
        public float globalRandomness = 0.1f;
        public bool conservativeMode = true;
        public bool lockMainVoiceOrMelody = true;
        public float sceneRadius = 4f;
        public SpatialMusicComfortSettings comfort = new SpatialMusicComfortSettings();

        [Header("Runtime status")]
        public bool isInitialized;
        public bool isPlaying;
        public bool isPaused;
        public float currentTime;
        public string currentSection = string.Empty;
        public int currentMelodyMidiNote = -1;

        MusicArrangementAnalysis analysis;
        MusicAnalysisEvaluator evaluator;
        readonly RuleBasedMusicSpatialBehaviorGenerator behaviorGenerator = new RuleBasedMusicSpatialBehaviorGenerator();
        readonly RuleBasedSpatialMusicCoordinator coordinator = new RuleBasedSpatialMusicCoordinator();
        readonly SpatialBehaviorContext behaviorContext = new SpatialBehaviorContext();
        MusicElementTrack[] boundTracks = new MusicElementTrack[0];
        MusicState[] states = new MusicState[0];
        SpatialBehavior[] behaviors = new SpatialBehavior[0];
        /// <summary>
        /// The DSP time at which song time zero plays. Raw song time is AudioSettings.dspTime minus
        /// this value.
        /// </summary>
        double playbackAnchorDspTime;
        /// <summary>
        /// The song time saved at Pause or Seek. Resume uses it to rebuild the anchor.
        /// </summary>
        float pausedTime;

        void Start()
        {
            // If initialization fails, the error has already been logged and the component stays
            // idle.
            if (!Initialize()) return;
            if (playOnStart) Play();
        }

        void OnDisable()
        {
            // Stops audio but keeps the parsed analysis and isInitialized, so a later Play can
            // restart without parsing again.
            StopSources();
            isPlaying = false;
            isPaused = false;
        }

        void OnValidate()
        {
            globalIntensity = Mathf.Max(0f, globalIntensity);
            globalRandomness = Mathf.Clamp01(globalRandomness);
            sceneRadius = Mathf.Max(0f, sceneRadius);
            // The lead time must give the audio thread time to schedule every stem; here it is
            // kept between 0.02 s and 1 s.
            schedulingLeadTime = Mathf.Clamp(schedulingLeadTime, 0.02f, 1f);
            if (comfort == null) comfort = new SpatialMusicComfortSettings();
            comfort.ClampValues();
        }

        void Update()
        {
            if (!isInitialized || !isPlaying || isPaused || analysis == null) return;
            float raw = GetRawPlaybackTime();
            // Without looping, playback stops once the DSP-derived time passes the analysed
            // duration.
            if (!loop && raw >= analysis.durationSeconds)
            {
                Stop();
                return;
            }
            currentTime = evaluator.NormalizeTime(raw, loop);
            EvaluateAndApply(currentTime);
        }

        /// <summary>
        /// Parses and validates analysis JSON, builds fixed-length runtime states
        /// and binds stem AudioSources using element identifiers (never indexes).
        /// </summary>
        public bool Initialize()
        {
            // This is cleared first, so any failed step below leaves the player uninitialized and
            // Update inert.
            isInitialized = false;
            if (analysisJson == null || string.IsNullOrEmpty(analysisJson.text))
            {
                Debug.LogError("RuleBasedSpatialMusicPlayer needs an analysis JSON TextAsset.", this);
                return false;
            }

            // JsonUtility throws ArgumentException for malformed JSON; that case is logged and
            // reported as failure.
            try { analysis = JsonUtility.FromJson<MusicArrangementAnalysis>(analysisJson.text); }
            catch (System.ArgumentException exception)
            {
                Debug.LogError("Could not parse music analysis JSON: " + exception.Message, this);
                return false;
            }
            if (analysis == null)
            {
                Debug.LogError("Music analysis JSON produced no analysis object.", this);
                return false;
            }
            // Values are clamped before validation, so only structural problems make the analysis
            // invalid.
            analysis.ClampValues();
            if (!analysis.IsValid(out string reason))
            {
                Debug.LogError("Invalid music analysis: " + reason, this);
                return false;
            }

            // The order matters. The evaluator needs the analysis, the runtime arrays must exist
            // before binding fills boundTracks, and the preset must be applied before the first
            // evaluation. EvaluateAndApply(0) then places each source at its song-start position
            // before any audio plays.
            evaluator = new MusicAnalysisEvaluator(analysis);
            AllocateRuntimeState();
            BindTracksAndSources();
            ApplyPreset();
            isInitialized = true;
            currentTime = 0f;
            EvaluateAndApply(0f);
            return true;
        }

        /// <summary>Starts all configured stems together on a shared DSP schedule.</summary>
        public void Play()
        {
            if (!isInitialized && !Initialize()) return;
            StopSources();
            currentTime = 0f;
            pausedTime = 0f;
            // Example: with dspTime at 100.0 and a 0.1 s lead, the stems start at 100.1. At
            // dspTime 100.6, the raw song time is 0.5. Before 100.1 it reads 0, because
            // GetRawPlaybackTime clamps negative values.
            double dspStart = AudioSettings.dspTime + schedulingLeadTime;
            playbackAnchorDspTime = dspStart;
            ScheduleSources(dspStart, 0f);
            isPlaying = true;
            isPaused = false;
        }

        /// <summary>Pauses the timeline and all sources without losing track orchestration state.</summary>
        public void Pause()
        {
            if (!isPlaying || isPaused) return;
            // Stores the current song time, not the DSP time, so the time spent paused is not
            // counted.
            pausedTime = currentTime;
            VisitSources(PauseSource);
            isPaused = true;
        }

        /// <summary>Resumes visual and audio timelines from the exact paused normalized time.</summary>
        public void Resume()
        {
            if (!isPlaying || !isPaused) return;
            VisitSources(UnPauseSource);
            // Moves the anchor back by the paused time so the timeline continues from it. For
            // example, pausedTime 12 at dspTime 500 gives an anchor of 488.
            playbackAnchorDspTime = AudioSettings.dspTime - pausedTime;
            isPaused = false;
        }

        /// <summary>Stops sources and restores the initial musical state.</summary>
        public void Stop()
        {
            StopSources();
            isPlaying = false;
            isPaused = false;
            currentTime = 0f;
            pausedTime = 0f;
            currentSection = string.Empty;
            currentMelodyMidiNote = -1;
        }

        /// <summary>Seeks the orchestrated timeline and resumes at that position when playing.</summary>
        public void Seek(float songTime)
        {
            if (!isInitialized || analysis == null) return;
            float normalized = evaluator.NormalizeTime(songTime, loop);
            bool resume = isPlaying && !isPaused;
            // Sources are stopped so they can be rescheduled at the new sample position. State is
            // re-evaluated right away so spatial positions jump with the seek.
            StopSources();
            currentTime = normalized;
            pausedTime = normalized;
            EvaluateAndApply(normalized);
            if (resume)
            {
                double dspStart = AudioSettings.dspTime + schedulingLeadTime;
                // Sets the anchor so that raw time equals the seek target at the scheduled start.
                // For example, a target of 30 with the start at 200.1 gives an anchor of 170.1.
                playbackAnchorDspTime = dspStart - normalized;
                ScheduleSources(dspStart, normalized);
            }
            else if (isPlaying)
            {
                // While paused, scheduling at the current DSP time and then pausing leaves the
                // sources ready at the new position. The anchor is not changed here; Resume
                // rebuilds it from pausedTime.
                ScheduleSources(AudioSettings.dspTime, normalized);
                VisitSources(PauseSource);
            }
        }


        void AllocateRuntimeState()
        {
            // Null bindings give empty arrays. Every state and behavior object is created once
            // here and reused on every later evaluation.
            int count = stemBindings != null ? stemBindings.Length : 0;
            boundTracks = new MusicElementTrack[count];
            states = new MusicState[count];
            behaviors = new SpatialBehavior[count];
            for (int i = 0; i < count; i++)
            {
                states[i] = new MusicState();
                behaviors[i] = new SpatialBehavior();
            }
        }

        void BindTracksAndSources()
        {
            for (int i = 0; i < stemBindings.Length; i++)
            {
                SpatialMusicStemBinding binding = stemBindings[i];
                if (binding == null) continue;
                // Binding is done by elementId, not by order. If no element matches, the slot
                // holds null and a warning is logged.
                boundTracks[i] = analysis.FindElement(binding.elementId);
                if (boundTracks[i] == null) Debug.LogWarning("No analyzed element matches binding: " + binding.elementId, this);
                // If no applier is assigned, the applier on the AudioSource's GameObject is used,
                // if present.
                if (binding.behaviorApplier == null && binding.audioSource != null) binding.behaviorApplier = binding.audioSource.GetComponent<SpatialBehaviorApplier>();
                if (binding.behaviorApplier != null)
                {
                    // The applier takes the element id and loses its own fallback behavior, so
                    // only this player moves the stem.
                    binding.behaviorApplier.objectId = binding.elementId;
                    binding.behaviorApplier.autoApplyFallbackBehavior = false;
                    binding.behaviorApplier.dopplerLevel = 0f;
                }
                ConfigureAudioSource(binding);
            }
        }

        void ConfigureAudioSource(SpatialMusicStemBinding binding)
        {
            AudioSource source = binding.audioSource;
            if (source == null) return;
            source.playOnAwake = false;
            source.loop = loop;
            // Each stem is fully 3D with no Doppler or spread, and its gain is clamped to 0 to 1.
            source.volume = Mathf.Clamp01(binding.gain);
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.spread = 0f;
            source.spatialize = useConfiguredSpatializer;
        }

        void ApplyPreset()
        {
            behaviorContext.globalIntensity = globalIntensity;
            behaviorContext.globalRandomness = globalRandomness;
            behaviorContext.conservativeMode = conservativeMode;
            behaviorContext.lockMainVoiceOrMelody = lockMainVoiceOrMelody;
            behaviorContext.sceneRadius = sceneRadius;
            if (preset != null)
            {
                // The preset edits the context, and its values are then copied back into the
                // inspector fields. This matters because EvaluateAndApply copies the fields into
                // the context every frame, which would otherwise undo the preset.
                preset.ApplyToContext(behaviorContext);
                globalIntensity = behaviorContext.globalIntensity;
                globalRandomness = behaviorContext.globalRandomness;
                conservativeMode = behaviorContext.conservativeMode;
                lockMainVoiceOrMelody = behaviorContext.lockMainVoiceOrMelody;
                sceneRadius = behaviorContext.sceneRadius;
            }
        }

        void EvaluateAndApply(float songTime)
        {
            behaviorContext.globalIntensity = globalIntensity;
            behaviorContext.globalRandomness = globalRandomness;
            behaviorContext.conservativeMode = conservativeMode;
            behaviorContext.lockMainVoiceOrMelody = lockMainVoiceOrMelody;
            behaviorContext.sceneRadius = sceneRadius;
            // This is the game time at which song time zero would have occurred. For example,
            // Time.time 50 and song time 20 give 30. Behaviors and trajectories are timed from
            // this value.
            behaviorContext.time = Time.time - songTime;

            // Each stem is evaluated and given a behavior on its own first. The coordinator then
            // sees all of them at once and can adjust any of them against the others.
            for (int i = 0; i < states.Length; i++)
            {
                evaluator.Evaluate(boundTracks[i], songTime, loop, states[i]);
                behaviorGenerator.GenerateInto(states[i], behaviorContext, behaviors[i]);
            }
            coordinator.Apply(states, behaviors, behaviorContext, comfort);

            Transform origin = stageOrigin != null ? stageOrigin : transform;
            for (int i = 0; i < behaviors.Length; i++)
            {
                SpatialBehavior behavior = behaviors[i];
                SpatialMusicStemBinding binding = stemBindings[i];
                // The behavior's angles are turned into a world position each frame, and any
                // trajectory is re-centred on that position.
                Vector3 position = ToStagePosition(origin, behavior.azimuth, behavior.elevation, behavior.distance);
                behavior.position = position;
                behavior.startTime = behaviorContext.time;
                if (behavior.trajectory != null)
                {
                    behavior.trajectory.center = position;
                    behavior.trajectory.startTime = behaviorContext.time;
                }
                if (binding != null && binding.behaviorApplier != null)
                    binding.behaviorApplier.ApplyBehavior(behavior, Time.time);
            }

            UpdateRuntimeStatus();
        }

        void UpdateRuntimeStatus()
        {
            // The first non-empty section, in binding order, is reported. For the melody, the last
            // stem with a non-negative note wins.
            currentSection = string.Empty;
            currentMelodyMidiNote = -1;
            for (int i = 0; i < states.Length; i++)
            {
                MusicState state = states[i];
                if (state == null) continue;
                if (string.IsNullOrEmpty(currentSection) && !string.IsNullOrEmpty(state.sectionName))
                    currentSection = state.sectionName;
                if (state.melodyMidiNote >= 0) currentMelodyMidiNote = state.melodyMidiNote;
            }
        }

        float GetRawPlaybackTime()
        {
            // Before a scheduled start the DSP clock is still behind the anchor, so the result is
            // held at zero.
            return Mathf.Max(0f, (float)(AudioSettings.dspTime - playbackAnchorDspTime));
        }

        void ScheduleSources(double scheduledTime, float songTime)
        {
            for (int i = 0; i < stemBindings.Length; i++)
            {
                SpatialMusicStemBinding binding = stemBindings[i];
                AudioSource source = binding != null ? binding.audioSource : null;
                if (source == null || source.clip == null) continue;
                source.loop = loop;
                // The sample offset is set before PlayScheduled, so all stems start at the same
                // song position at the same DSP time. Stems without a clip are skipped.
                source.timeSamples = TimeToSample(source.clip, songTime);
                source.PlayScheduled(scheduledTime);
            }
        }

        void VisitSources(System.Action<AudioSource> visitor)
        {
            if (stemBindings == null) return;
            for (int i = 0; i < stemBindings.Length; i++)
            {
                SpatialMusicStemBinding binding = stemBindings[i];
                if (binding != null && binding.audioSource != null)
                    visitor(binding.audioSource);
            }
        }

        void StopSources()
        {
            VisitSources(StopSource);
        }

        static int TimeToSample(AudioClip clip, float songTime)
        {
            if (clip == null || clip.samples <= 0 || clip.length <= 0f) return 0;
            // Song time wraps within each clip's length. For example, for a 10 s clip at 48000 Hz,
            // song time 12.5 wraps to 2.5 and becomes sample 120000. The result never goes past
            // the last sample.
            float wrapped = Mathf.Repeat(songTime, clip.length);
            return Mathf.Clamp(Mathf.FloorToInt(wrapped * clip.frequency), 0, clip.samples - 1);
        }

        static Vector3 ToStagePosition(Transform origin, float azimuth, float elevation, float distance)
        {
            // Separated stems must remain on one shared world-space stage even
            // when the behavior files use left/right convenience angles.
            float az = azimuth * Mathf.Deg2Rad;
            float el = elevation * Mathf.Deg2Rad;
            float horizontal = Mathf.Cos(el) * distance;
            // Spherical to local coordinates: azimuth 0 points along +z and 90 along +x, and
            // positive elevation raises y. For example, azimuth 90, elevation 0 and distance 2
            // give about (2, 0, 0). The origin transform's rotation, scale and position then turn
            // this into world space.
            Vector3 local = new Vector3(
                Mathf.Sin(az) * horizontal,
                Mathf.Sin(el) * distance,
                Mathf.Cos(az) * horizontal);
            return origin.TransformPoint(local);
        }

        static void PauseSource(AudioSource source) { source.Pause(); }
        static void UnPauseSource(AudioSource source) { source.UnPause(); }
        static void StopSource(AudioSource source) { source.Stop(); }

    }
}
