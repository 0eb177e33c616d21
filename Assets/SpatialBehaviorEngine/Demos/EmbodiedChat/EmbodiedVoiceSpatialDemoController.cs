/*
 * Each frame, this controller synthesizes voice features from sine waves, converts them with the
 * adapter, and passes the audio state to the rule-based generator with a fixed context. It then
 * pins the resulting behavior to the voice source position captured in Start, optionally overrides
 * its trajectory from a preview component, and hands it to the applier. The same frame's voice
 * state drives avatar scale and aura light, and the audio state drives AudioSource volume and a
 * throttled debug text. The generator, context, adapter result and input are created once and
 * reused every frame. Start must run before Update because it captures the start time and the
 * anchor position.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.Demos.EmbodiedChat
{
    /// <summary>
    /// Demo-only controller for an embodied AI chat visualization.
    /// This does not call any LLM, TTS, STT, or external API.
    /// </summary>
    public class EmbodiedVoiceSpatialDemoController : MonoBehaviour
    {
        /// <summary>
        /// Its world position at Start becomes the fixed center of every generated behavior.
        /// </summary>
        public SpatialBehaviorApplier voiceSourceApplier;
        /// <summary>
        /// These three objects are reused across frames and only have their fields overwritten.
        /// </summary>
        private readonly RuleBasedAudioSpatialBehaviorGenerator behaviorGenerator = new RuleBasedAudioSpatialBehaviorGenerator();
        private readonly SpatialBehaviorContext behaviorContext = new SpatialBehaviorContext();
        private readonly EmbodiedChatVoiceAdapterResult adapterResult = new EmbodiedChatVoiceAdapterResult();
        public TrajectoryPreview voiceTrajectoryPreview;
        public Transform avatarPlaceholder;
        public Light auraLight;
        public Text debugText;
        /// <summary>
        /// Copied into the behavior context on every Update, so inspector changes take effect
        /// immediately.
        /// </summary>
        public float globalIntensity = 1f;
        public bool conservativeMode = false;
        public bool useTrajectoryPreviewSettings = true;
        public bool showRuntimeOverlay = true;
        public bool playAssignedAudioClip = true;
        public bool loopAssignedAudioClip = true;
        public bool driveAudioVolumeFromLoudness = true;
        /// <summary>
        /// OnValidate keeps both limits in 0..1 with the minimum not above the maximum.
        /// </summary>
        public float minAudioVolume = 0.05f;
        public float maxAudioVolume = 1f;
        /// <summary>
        /// Measured in unscaled seconds; 0 refreshes the text every frame.
        /// </summary>
        public float debugTextRefreshInterval = 0.2f;

        private AudioSource voiceAudioSource;
        /// <summary>
        /// Fully rewritten by UpdateMockInput each frame before conversion.
        /// </summary>
        private MockEmbodiedChatVoiceInput currentInput = new MockEmbodiedChatVoiceInput();
        /// <summary>
        /// Captured once in Start; moving the applier afterwards does not move the anchor.
        /// </summary>
        private Vector3 voiceSourceCenter;
        private Vector3 avatarBaseScale = Vector3.one;
        private float startTime;
        private SpatialBehavior currentBehavior;
        private float nextDebugTextUpdateTime;
        /// <summary>
        /// Kept separately from the Text component so that OnGUI can show it when no Text is
        /// assigned.
        /// </summary>
        private string debugTextValue = DefaultDebugText;

        private const string DefaultDebugText =
            "Embodied Voice Spatial Demo\n" +
            "Speaking: --\n" +
            "Loudness: --\n" +
            "Arousal: --\n" +
            "Valence: --\n" +
            "Confidence: --\n" +
            "Intensity: --\n" +
            "Trajectory: --\n" +
            "AudioSource: VoiceSourcePlaceholder\n" +
            "AudioClip: --";
        /// <summary>
        /// Endpoints of the aura blend: valence -1 gives this color and +1 gives the next one.
        /// </summary>
        private static readonly Color LowValenceAuraColor = new Color(0.25f, 0.55f, 1f);
        private static readonly Color HighValenceAuraColor = new Color(1f, 0.35f, 0.75f);

        void Start()
        {
            // Elapsed time is measured from here, so every mock sine wave starts at phase zero.
            startTime = Time.time;

            if (voiceSourceApplier != null)
            {
                voiceSourceCenter = voiceSourceApplier.transform.position;
                // Disabled before any behavior is pushed, because this controller supplies a
                // behavior through ApplyBehavior on every frame.
                voiceSourceApplier.autoApplyFallbackBehavior = false;

                if (voiceTrajectoryPreview == null)
                {
                    // Falls back to a preview on the applier's own object only when none was
                    // assigned.
                    voiceTrajectoryPreview = voiceSourceApplier.GetComponent<TrajectoryPreview>();
                }

                // The AudioSource must sit on the applier's object; otherwise it stays null and
                // the status reads "missing AudioSource".
                voiceAudioSource = voiceSourceApplier.GetComponent<AudioSource>();
            }

            if (avatarPlaceholder != null)
            {
                avatarBaseScale = avatarPlaceholder.localScale;
            }

            // Must follow the lookup above, because it configures voiceAudioSource.
            ConfigureAudioSource();
            SetDebugText(DefaultDebugText);
        }

        void OnValidate()
        {
            minAudioVolume = Mathf.Clamp01(minAudioVolume);
            // The maximum is raised to at least the minimum: min 0.5 with max 0.3 gives max 0.5.
            maxAudioVolume = Mathf.Clamp01(Mathf.Max(minAudioVolume, maxAudioVolume));
            debugTextRefreshInterval = Mathf.Max(0f, debugTextRefreshInterval);
        }

        void Update()
        {
            var elapsed = Time.time - startTime;

            UpdateMockInput(elapsed, currentInput);
            // Uses the id "mockVoice" rather than the adapter's default.
            EmbodiedChatVoiceStateAdapter.Convert(currentInput, adapterResult, "mockVoice");

            // Every context field is rewritten each frame, so only globalIntensity and
            // conservativeMode can be tuned from the inspector.
            behaviorContext.globalIntensity = globalIntensity;
            behaviorContext.globalRandomness = 0.35f;
            behaviorContext.conservativeMode = conservativeMode;
            behaviorContext.lockMainVoiceOrMelody = true;
            behaviorContext.sceneRadius = 3f;
            behaviorContext.time = Time.time;

            // The order matters: the generator's output is anchored first and the preview override
            // runs second, so preview settings replace the generated trajectory fields.
            currentBehavior = behaviorGenerator.Generate(adapterResult.audioObjectState, behaviorContext);
            AnchorBehaviorToVoiceSource(currentBehavior);
            ApplyPreviewTrajectorySettings(currentBehavior);

            if (voiceSourceApplier != null)
            {
                voiceSourceApplier.ApplyBehavior(currentBehavior, Time.time);
            }

            // The avatar and aura react to the voice state, while volume and text use the audio
            // state from the same conversion.
            ApplyEmbodiedFeedback(adapterResult.voiceState);
            UpdateAssignedAudioClip(adapterResult.audioObjectState);
            UpdateDebugText(adapterResult.audioObjectState, adapterResult.voiceState);
        }

        private void ConfigureAudioSource()
        {
            if (voiceAudioSource == null)
            {
                return;
            }

            voiceAudioSource.loop = loopAssignedAudioClip;
            voiceAudioSource.playOnAwake = false;
        }

        private void UpdateAssignedAudioClip(AudioObjectState audioState)
        {
            // Does nothing when playback is disabled or there is no source or clip to play.
            if (!playAssignedAudioClip || voiceAudioSource == null || voiceAudioSource.clip == null)
            {
                return;
            }

            // Reassigned every frame so that toggling loopAssignedAudioClip at runtime takes
            // effect.
            voiceAudioSource.loop = loopAssignedAudioClip;

            if (driveAudioVolumeFromLoudness)
            {
                // A null state counts as full loudness, which gives maximum volume; with min 0.05,
                // max 1 and loudness 0.5, the volume is 0.525.
                var loudness = audioState != null ? Mathf.Clamp01(audioState.normalizedLoudness) : 1f;
                voiceAudioSource.volume = Mathf.Lerp(Mathf.Clamp01(minAudioVolume), Mathf.Clamp01(maxAudioVolume), loudness);
            }

            // With looping off, a finished clip stops playing and is started again on the next
            // frame.
            if (!voiceAudioSource.isPlaying)
            {
                voiceAudioSource.Play();
            }
        }

        private void UpdateMockInput(float elapsed, MockEmbodiedChatVoiceInput input)
        {
            // The speaker talks while sin(1.4t) exceeds -0.25, which is about 58% of each roughly
            // 4.5-second cycle.
            var speaking = Mathf.Sin(elapsed * 1.4f) > -0.25f;
            // Loudness swings between 0.2 and 0.9 while speaking and drops to 0.05 when silent.
            var loudness = speaking ? Mathf.Clamp01(0.55f + Mathf.Sin(elapsed * 3.1f) * 0.35f) : 0.05f;
            // Arousal ranges from 0.10 to 0.80 while speaking and is fixed at 0.15 when silent.
            var arousal = speaking ? Mathf.Clamp01(0.45f + Mathf.Sin(elapsed * 1.7f + 0.8f) * 0.35f) : 0.15f;
            // Valence oscillates between -0.75 and 0.75 independently of speaking.
            var valence = Mathf.Sin(elapsed * 0.6f) * 0.75f;

            input.timestamp = Time.timeAsDouble;
            input.rms = loudness * 0.7f;
            input.peak = loudness;
            input.normalizedLoudness = loudness;
            input.lowBandEnergy = Mathf.Clamp01(0.25f + loudness * 0.25f);
            input.midBandEnergy = Mathf.Clamp01(0.3f + loudness * 0.45f);
            input.highBandEnergy = Mathf.Clamp01(0.15f + arousal * 0.5f);
            // The centroid follows arousal between 600 and 5200; arousal 0.5 gives 2900.
            input.spectralCentroid = Mathf.Lerp(600f, 5200f, arousal);
            input.voicedProbability = speaking ? Mathf.Clamp01(0.65f + loudness * 0.35f) : 0.05f;
            input.arousal = arousal;
            input.valence = valence;
            // Silent frames still carry a positive confidence of 0.45, but the adapter marks them
            // inactive because isSpeaking is false.
            input.confidence = speaking ? 0.92f : 0.45f;
            input.isSpeaking = speaking;
            // Speech rate follows arousal between 2.5 and 5.5; arousal 0.5 gives 4.
            input.speechRate = speaking ? Mathf.Lerp(2.5f, 5.5f, arousal) : 0f;
            input.commandIntent = speaking ? "mock_speaking" : string.Empty;
        }

        private void AnchorBehaviorToVoiceSource(SpatialBehavior behavior)
        {
            if (behavior == null)
            {
                return;
            }

            // Overrides any position the generator chose, so the source stays centered on its
            // starting point, with timing tied to the controller's start.
            behavior.position = voiceSourceCenter;
            behavior.startTime = startTime;

            if (behavior.trajectory != null)
            {
                behavior.trajectory.center = voiceSourceCenter;
                behavior.trajectory.startTime = startTime;
            }
        }

        private void ApplyPreviewTrajectorySettings(SpatialBehavior behavior)
        {
            // The override is skipped when it is disabled, when no preview exists, or when the
            // preview has no trajectory.
            if (!useTrajectoryPreviewSettings || behavior == null || voiceTrajectoryPreview == null || voiceTrajectoryPreview.trajectory == null)
            {
                return;
            }

            var previewTrajectory = voiceTrajectoryPreview.trajectory;
            var behaviorTrajectory = behavior.trajectory;

            // Creates a spec when the generator produced none, so the preview settings still
            // apply.
            if (behaviorTrajectory == null)
            {
                behaviorTrajectory = new TrajectorySpec();
                behavior.trajectory = behaviorTrajectory;
            }

            behavior.trajectoryType = previewTrajectory.type;
            behaviorTrajectory.type = previewTrajectory.type;
            behaviorTrajectory.center = voiceSourceCenter;
            behaviorTrajectory.radius = previewTrajectory.radius;
            behaviorTrajectory.height = previewTrajectory.height;
            behaviorTrajectory.speed = previewTrajectory.speed;
            behaviorTrajectory.phase = previewTrajectory.phase;
            // Preview intensity is scaled by the generated movement intensity: 0.8 × 0.5 gives
            // 0.4.
            behaviorTrajectory.intensity = previewTrajectory.intensity * behavior.movementIntensity;
            // Randomness values are summed and then capped: 0.7 + 0.5 gives 1.
            behaviorTrajectory.randomness = Mathf.Clamp01(previewTrajectory.randomness + behavior.randomness);
            behaviorTrajectory.startTime = startTime;
            behaviorTrajectory.duration = previewTrajectory.duration;
            behavior.ClampValues();
        }

        private void ApplyEmbodiedFeedback(VoiceState voiceState)
        {
            // Loudness is read from the raw mock input, because VoiceState is given no loudness
            // field by the adapter.
            var loudness = Mathf.Clamp01(currentInput.normalizedLoudness);
            var arousal = Mathf.Clamp01(voiceState.estimatedEmotionArousal);

            if (avatarPlaceholder != null)
            {
                var targetScale = voiceState.isSpeaking ? 1f + loudness * 0.18f : 1f;
                // Eases toward the target by deltaTime × 6 each frame, about 10% per frame at 60
                // fps, reaching up to 18% larger than the base scale at full loudness.
                avatarPlaceholder.localScale = Vector3.Lerp(avatarPlaceholder.localScale, avatarBaseScale * targetScale, Time.deltaTime * 6f);
            }

            if (auraLight != null)
            {
                // The target intensity is 0.6 to 3.0 while speaking, depending on arousal, and
                // 0.25 when silent, approached by deltaTime × 5 per frame.
                auraLight.intensity = Mathf.Lerp(auraLight.intensity, voiceState.isSpeaking ? 0.6f + arousal * 2.4f : 0.25f, Time.deltaTime * 5f);
                // InverseLerp maps valence -1..1 onto a 0..1 blend, so valence 0 gives the
                // midpoint color.
                auraLight.color = Color.Lerp(LowValenceAuraColor, HighValenceAuraColor, Mathf.InverseLerp(-1f, 1f, voiceState.estimatedEmotionValence));
            }
        }

        private void UpdateDebugText(AudioObjectState audioState, VoiceState voiceState)
        {
            // No text is built before the first behavior exists.
            if (currentBehavior == null)
            {
                return;
            }

            // Throttles on unscaled time so that the refresh keeps running when timeScale is 0.
            if (debugTextRefreshInterval > 0f && Time.unscaledTime < nextDebugTextUpdateTime)
            {
                return;
            }

            nextDebugTextUpdateTime = Time.unscaledTime + debugTextRefreshInterval;

            SetDebugText(
                "Embodied Voice Spatial Demo\n" +
                "Speaking: " + voiceState.isSpeaking + "\n" +
                "Loudness: " + audioState.normalizedLoudness.ToString("0.00") + "\n" +
                "Arousal: " + audioState.arousal.ToString("0.00") + "\n" +
                "Valence: " + audioState.valence.ToString("0.00") + "\n" +
                "Confidence: " + audioState.confidence.ToString("0.00") + "\n" +
                "Intensity: " + currentBehavior.movementIntensity.ToString("0.00") + "\n" +
                "Trajectory: " + currentBehavior.trajectoryType + "\n" +
                "AudioSource: VoiceSourcePlaceholder\n" +
                "AudioClip: " + GetAudioClipStatus());
        }

        private string GetAudioClipStatus()
        {
            if (voiceAudioSource == null)
            {
                return "missing AudioSource";
            }

            if (voiceAudioSource.clip == null)
            {
                return "none assigned";
            }

            // Reports the clip name plus "playing" or "ready".
            return voiceAudioSource.clip.name + (voiceAudioSource.isPlaying ? " playing" : " ready");
        }

        private void SetDebugText(string value)
        {
            // The value is stored first so that the OnGUI overlay shows it even when no Text
            // component is assigned.
            debugTextValue = value;

            if (debugText != null)
            {
                debugText.text = value;
            }
        }

        void OnGUI()
        {
            if (!showRuntimeOverlay)
            {
                return;
            }

            // Draws the latest cached text in a fixed box in the top-left corner.
            GUI.Box(new Rect(12f, 12f, 300f, 190f), debugTextValue);
        }
    }
}
