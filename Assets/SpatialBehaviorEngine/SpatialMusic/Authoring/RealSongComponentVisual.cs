/*
 * A serializable per-stem record that bundles a music stem's authoring settings, its scene and UI
 * references, and its runtime animation state in one object. Playback code reaches it through the
 * explicitly implemented ISpatialMusicStemChannel members, each of which reads one field.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    [Serializable]
    public class RealSongComponentVisual : ISpatialMusicStemChannel
    {
        /// <summary>
        /// Explicit implementation means these members are only reachable through an
        /// ISpatialMusicStemChannel reference, not through the class's public surface.
        /// </summary>
        string ISpatialMusicStemChannel.ElementId => elementId;
        AudioSource ISpatialMusicStemChannel.Source => stemAudioSource;
        float ISpatialMusicStemChannel.Gain => stemGain;
        /// <summary>
        /// Muted reads debugMuted, which is non-serialized, so mute state is not saved with the
        /// scene.
        /// </summary>
        bool ISpatialMusicStemChannel.Muted => debugMuted;
        float ISpatialMusicStemChannel.SpatialIntensity => localIntensity;

        public string elementId = string.Empty;
        public string displayName = string.Empty;
        public float minimumFrequency = 40f;
        public float maximumFrequency = 16000f;
        public float spectrumGain = 18f;
        /// <summary>
        /// Range only limits the Inspector slider; values assigned from code are not clamped to
        /// 0–1.5.
        /// </summary>
        [Range(0f, 1.5f)] public float stemGain = 1f;
        public RealSongComponentMotionMode motionMode = RealSongComponentMotionMode.HarmonicAxis;
        [Range(0f, 4f)] public float localIntensity = 1f;
        [Range(0f, 4f)] public float motionSpeed = 1f;
        public RealSongCustomTrajectoryData customTrajectory = new RealSongCustomTrajectoryData();
        public int activeCustomTrajectoryIndex = -1;
        public Color displayColor = Color.white;

        public AudioSource stemAudioSource;
        public Toggle muteToggle;
        public Dropdown motionModeDropdown;
        public Text trajectorySelectionText;
        public Slider localIntensitySlider;
        public Text localIntensityText;
        public Slider motionSpeedSlider;
        public Text motionSpeedText;
        public Dropdown speedEvolutionDropdown;
        public Dropdown correlationDropdown;
        public Dropdown centerModeDropdown;
        public Slider centerXSlider;
        public Slider centerYSlider;
        public Slider centerZSlider;
        public RealSongTrajectoryPreviewGraphic trajectoryPreview;
        public RealSongSpeedEvolutionMode speedEvolution;
        public RealSongMotionCorrelationMode correlationMode;
        public RealSongMotionCenterMode centerMode;
        public Vector3 customCenterLocalPosition;
        public Transform visualTransform;
        public Renderer visualRenderer;
        public TrailRenderer trailRenderer;
        public LineRenderer glowStickRenderer;
        public Transform centerMarkerTransform;
        public Renderer centerMarkerRenderer;
        public LineRenderer centerLinkRenderer;
        public TextMesh worldLabel;
        /// <summary>
        /// Fields marked NonSerialized hold runtime-only state; Unity does not save them with the
        /// scene or asset, so they start from their initializers, or from default values where none
        /// is given.
        /// </summary>
        [NonSerialized] public Vector3 initialScale = Vector3.one;
        [NonSerialized] public float smoothedEnergy;
        [NonSerialized] public bool debugMuted;
        /// <summary>
        /// No initializer is given, so this is null until something assigns a block.
        /// </summary>
        [NonSerialized] public MaterialPropertyBlock propertyBlock;
        [NonSerialized] public Vector3 lastIndependentOffset;
        [NonSerialized] public float glowStickLength;
        [NonSerialized] public Vector3 glowStickDirection = Vector3.up;
        [NonSerialized] public float motionPhase;
        [NonSerialized] public float lastMotionSongTime = -1f;
        [NonSerialized] public float currentSpeedMultiplier = 1f;
        [NonSerialized] public bool customSpeedWasAutoSelected;
        [NonSerialized] public Vector3 resolvedCenterWorldPosition;
    }
}
