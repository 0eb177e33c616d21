/*
 * Unit tests for the rule-based spatial behavior engine: the music and audio generators, the
 * coordinator that enforces comfort limits, the trajectory sampler, arrangement analysis and
 * evaluation, saving and loading sequences, presets, and the embodied-chat voice adapter. Most
 * tests build inputs with the State and Context helpers, call one engine method, and check fields
 * on the returned SpatialBehavior or on a filled-in state. The assembly attribute turns off xUnit
 * parallel runs for the whole test assembly, so the scene-driven tests in the other class also run
 * one at a time.
 */
using System.IO;
using SpatialBehaviorEngine;
using SpatialBehaviorEngine.Demos.EmbodiedChat;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpatialMusic.Tests
{
    /// <summary>
    /// Each test creates its own generator, coordinator, sampler or analysis object, so no engine
    /// instance carries over from one test to the next.
    /// </summary>
    public class EngineCoreTests
    {
        /// <summary>
        /// The role is used as both element id and stem role, and one energy value fills both
        /// section and element energy. The default of 0.8 counts as high energy: with 0.3, PadStem
        /// gives Stationary instead of Expansion.
        /// </summary>
        private static MusicState State(string role, string section, float energy = 0.8f)
        {
            return new MusicState { elementId = role, stemRole = role, sectionName = section, sectionEnergy = energy, elementEnergy = energy };
        }

        private static SpatialBehaviorContext Context(bool conservative = false, bool lockVoice = true)
        {
            // The scene radius is fixed at 4. Because lockVoice defaults to true, a Vocal state
            // stays pinned to the center unless a test passes false.
            return new SpatialBehaviorContext { sceneRadius = 4f, conservativeMode = conservative, lockMainVoiceOrMelody = lockVoice };
        }

        [Fact]
        public void MusicGeneratorAppliesRoleRules()
        {
            // The expected results map roles to trajectories: locked Vocal is Static and centered,
            // unlocked Vocal drifts, Drums pulse, PadStem expands only at high energy, Arpeggio
            // spirals, and FxStem drifts.
            var generator = new RuleBasedMusicSpatialBehaviorGenerator();
            SpatialBehavior vocal = generator.Generate(State("Vocal", "Intro"), Context());
            Assert.True(vocal.lockToCenter);
            Assert.Equal(TrajectoryType.Static, vocal.trajectoryType);
            Assert.Equal(TrajectoryType.Drift, generator.Generate(State("Vocal", "Intro"), Context(lockVoice: false)).trajectoryType);
            Assert.Equal(TrajectoryType.Pulse, generator.Generate(State("Drums", "Intro"), Context()).trajectoryType);
            Assert.Equal(TrajectoryType.Expansion, generator.Generate(State("PadStem", "Intro"), Context()).trajectoryType);
            Assert.Equal(TrajectoryType.Stationary, generator.Generate(State("PadStem", "Intro", 0.3f), Context()).trajectoryType);
            Assert.Equal(TrajectoryType.Spiral, generator.Generate(State("Arpeggio", "Intro"), Context()).trajectoryType);
            SpatialBehavior fx = generator.Generate(State("FxStem", "Intro"), Context());
            Assert.Equal(TrajectoryType.Drift, fx.trajectoryType);
            // FxStem is the one role whose behavior duration is checked, and it must be exactly 1.
            Assert.Equal(1f, fx.duration);
        }

        [Fact]
        public void MusicGeneratorAppliesSectionRulesAndDisablesInactiveStates()
        {
            var generator = new RuleBasedMusicSpatialBehaviorGenerator();
            // The role and energy are the same in both calls, so any difference in spread comes
            // only from the section name. Chorus must spread wider than Verse.
            float verse = generator.Generate(State("Arpeggio", "Verse"), Context()).spread;
            float chorus = generator.Generate(State("Arpeggio", "Chorus"), Context()).spread;
            Assert.True(chorus > verse);
            // Bridge turns PadStem into Contraction but leaves Drums on Pulse, and Build turns
            // FxStem into Expansion. Section rules therefore change some roles and not others.
            Assert.Equal(TrajectoryType.Contraction, generator.Generate(State("PadStem", "Bridge"), Context()).trajectoryType);
            Assert.Equal(TrajectoryType.Pulse, generator.Generate(State("Drums", "Bridge"), Context()).trajectoryType);
            Assert.Equal(TrajectoryType.Expansion, generator.Generate(State("FxStem", "Build"), Context()).trajectoryType);
            float full = generator.Generate(State("FxStem", "Intro"), Context()).movementIntensity;
            // Conservative mode must give exactly half the full movement intensity. The comparison
            // uses 4 decimal places to allow for float rounding.
            Assert.Equal(full * 0.5f, generator.Generate(State("FxStem", "Intro"), Context(conservative: true)).movementIntensity, 4);

            // An inactive state still returns a behavior, not null. It is disabled, and its
            // trajectory spec is reset to Static.
            MusicState silent = State("FxStem", "Chorus");
            silent.isActive = false;
            SpatialBehavior disabled = generator.Generate(silent, Context());
            Assert.False(disabled.enabled);
            Assert.Equal(TrajectoryType.Static, disabled.trajectory.type);
            // A null state must also return a disabled behavior instead of throwing.
            Assert.False(generator.Generate(null, Context()).enabled);
        }

        [Fact]
        public void AudioGeneratorFollowsArousalBandsAndConfidence()
        {
            var generator = new RuleBasedAudioSpatialBehaviorGenerator();
            // High arousal together with strong high-band energy and a bright centroid selects
            // Orbit. The objectId must pass through unchanged.
            var bright = new AudioObjectState { objectId = "voice", isActive = true, arousal = 0.9f, highBandEnergy = 1f, spectralCentroid = 7000f };
            SpatialBehavior orbit = generator.Generate(bright, Context());
            Assert.Equal(TrajectoryType.Orbit, orbit.trajectoryType);
            Assert.Equal("voice", orbit.objectId);

            // Strong low-band energy at arousal 0.6 selects Pulse. With the voice lock on, this
            // behavior is also locked to the center.
            var low = new AudioObjectState { isActive = true, arousal = 0.6f, lowBandEnergy = 1f };
            SpatialBehavior pulse = generator.Generate(low, Context(lockVoice: true));
            Assert.Equal(TrajectoryType.Pulse, pulse.trajectoryType);
            Assert.True(pulse.lockToCenter);
            // Mid-band energy at arousal 0.5 selects Sweep.
            Assert.Equal(TrajectoryType.Sweep, generator.Generate(new AudioObjectState { isActive = true, arousal = 0.5f, midBandEnergy = 1f }, Context()).trajectoryType);

            // A confidence of 0.2 disables the behavior even though arousal is high, so low
            // confidence takes priority over the arousal bands.
            var unsure = new AudioObjectState { isActive = true, arousal = 0.9f, confidence = 0.2f };
            SpatialBehavior disabled = generator.Generate(unsure, Context());
            Assert.False(disabled.enabled);
            Assert.Equal(TrajectoryType.Static, disabled.trajectoryType);
        }

        [Fact]
        public void CoordinatorClampsToComfortAndFreezesTheWeakestOverBudget()
        {
            // Every element is in the Chorus section, and salience rises with the index: Vocal 0,
            // Drums 0.2, PadStem 0.4, Arpeggio 0.6, FxStem 0.8. The behaviors are generated with
            // the voice lock off, so Vocal starts out moving.
            var generator = new RuleBasedMusicSpatialBehaviorGenerator();
            string[] roles = { "Vocal", "Drums", "PadStem", "Arpeggio", "FxStem" };
            var states = new MusicState[roles.Length];
            var behaviors = new SpatialBehavior[roles.Length];
            for (int i = 0; i < roles.Length; i++)
            {
                states[i] = State(roles[i], "Chorus");
                states[i].salience = i * 0.2f;
                behaviors[i] = generator.Generate(states[i], Context(lockVoice: false));
            }

            // These azimuths are pushed past the comfort limits so that the coordinator has
            // something to clamp.
            behaviors[0].azimuth = 60f;
            behaviors[4].azimuth = 170f;
            // Only maxSimultaneousMovingElements is set, so every other comfort limit keeps its
            // default value.
            var comfort = new SpatialMusicComfortSettings { maxSimultaneousMovingElements = 2 };
            new RuleBasedSpatialMusicCoordinator().Apply(states, behaviors, Context(), comfort);

            // Vocal's 60° must come back as 12° while FxStem's 170° becomes 70°, so the two
            // elements get different azimuth ceilings. Vocal is also raised to priority 1.
            Assert.Equal(12f, behaviors[0].azimuth);
            Assert.Equal(1f, behaviors[0].priority);
            Assert.Equal(70f, behaviors[4].azimuth);
            int moving = 0;
            foreach (SpatialBehavior behavior in behaviors)
            {
                Assert.True(behavior.movementIntensity <= comfort.maxMovementIntensity);
                Assert.InRange(behavior.distance, comfort.minimumDistance, comfort.maximumDistance);
                moving += behavior.trajectoryType != TrajectoryType.Static ? 1 : 0;
            }

            // Out of five moving elements only two may keep a non-Static trajectory. Drums, at
            // salience 0.2, must be among those frozen: Static with a zero trajectory radius.
            Assert.Equal(2, moving);
            Assert.Equal(TrajectoryType.Static, behaviors[1].trajectoryType);
            Assert.Equal(0f, behaviors[1].trajectory.radius);
        }

        /// <summary>
        /// Compares two vectors by the length of their difference with a tolerance of 1e-3, and
        /// prints both vectors when the check fails.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude < 1e-3f, "expected " + expected + " but was " + actual);
        }

        [Fact]
        public void SamplerTracesEachTrajectoryType()
        {
            var sampler = new DefaultTrajectorySampler();
            var center = new Vector3(1f, 2f, 3f);
            // Every spec shares center (1,2,3), radius 2, speed 0.25, height 1 and duration 4, so
            // each expected point is the center plus an offset.
            TrajectorySpec Spec(TrajectoryType type) => new TrajectorySpec { type = type, center = center, radius = 2f, speed = 0.25f, height = 1f, duration = 4f };

            // The Orbit points fit 0.25 as a quarter turn per second: +x at 0 s, +z at 1 s.
            Near(center + new Vector3(2f, 0f, 0f), sampler.Sample(Spec(TrajectoryType.Orbit), 0f));
            Near(center + new Vector3(0f, 0f, 2f), sampler.Sample(Spec(TrajectoryType.Orbit), 1f));
            // For Spiral at 2 s the point is half a turn round at -x, and it has risen 0.5, which
            // is height 1 × 2/4 of the duration.
            Near(center + new Vector3(-2f, 0.5f, 0f), sampler.Sample(Spec(TrajectoryType.Spiral), 2f));
            Near(center + new Vector3(2f, 0f, 0f), sampler.Sample(Spec(TrajectoryType.Pulse), 1f));
            Near(center + new Vector3(2f, 0f, 0f), sampler.Sample(Spec(TrajectoryType.Sweep), 1f));
            // Expansion at 1 s sits at radius 2 × 1/4 = 0.5. Contraction sits at 2 × (1 − 1/4) =
            // 1.5.
            Near(center + new Vector3(0f, 0f, 0.5f), sampler.Sample(Spec(TrajectoryType.Expansion), 1f));
            Near(center + new Vector3(0f, 0f, 1.5f), sampler.Sample(Spec(TrajectoryType.Contraction), 1f));
            Near(center + new Vector3(2f, 0f, 0f), sampler.Sample(Spec(TrajectoryType.FigureEight), 1f));
            // RandomWalk has no exact expected point, so the test only checks that it leaves the
            // center.
            Assert.NotEqual(center, sampler.Sample(Spec(TrajectoryType.RandomWalk), 1f));
            Near(center, sampler.Sample(Spec(TrajectoryType.Static), 1f));
            // A null spec yields Vector3.zero, not the center or an exception.
            Assert.Equal(Vector3.zero, sampler.Sample(null, 1f));
        }

        [Fact]
        public void AnalysisClampsValidatesAndEvaluatesAtATime()
        {
            var analysis = new MusicArrangementAnalysis
            {
                bpm = 0f,
                durationSeconds = 8f,
                sections = new[]
                {
                    new MusicSectionSegment { sectionType = "Verse", startTime = 0f, duration = 4f, energy = 2f },
                    new MusicSectionSegment { sectionType = "Build", startTime = 4f, duration = 4f, energy = 0.7f },
                },
                elements = new[]
                {
                    new MusicElementTrack { elementId = "drums", stemRole = "Drums", events = new[] { new MusicElementEvent { startTime = 0f, duration = 8f, energy = 0.9f, activity = 1f, onsetStrength = 3f } } },
                },
                melody = new[] { new MelodyNoteEvent { startTime = 5f, duration = 1f, midiNote = 200, strength = 0.8f } },
            };
            // ClampValues raises bpm 0 to 1, lowers section energy 2 to 1, and caps MIDI note 200
            // at 127. After that the analysis counts as valid.
            analysis.ClampValues();
            Assert.Equal(1f, analysis.bpm);
            Assert.Equal(1f, analysis.sections[0].energy);
            Assert.Equal(127, analysis.melody[0].midiNote);
            Assert.True(analysis.IsValid(out string reason), reason);
            // The lookup ignores case: "DRUMS" finds the element whose id is "drums".
            Assert.Same(analysis.elements[0], analysis.FindElement("DRUMS"));

            analysis.bpm = 120f;
            var evaluator = new MusicAnalysisEvaluator(analysis);
            var state = new MusicState();
            // With the third argument true, a time of 10 s gives Verse, which fits wrapping into
            // the 8 s song at 2 s. An onset strength of 3 reads back as 1.
            evaluator.Evaluate(analysis.elements[0], 10f, true, state);
            Assert.Equal("Verse", state.sectionName);
            Assert.True(state.isActive);
            Assert.Equal(1f, state.onsetStrength);
            // At 5.5 s without wrapping, the evaluator is 1.5 s into the 4 s Build, which is
            // 0.375. The drop probability is expected as that fraction lerped from 0.15 to 0.75.
            // The clamped melody note sounding from 5 s to 6 s is reported.
            evaluator.Evaluate(analysis.elements[0], 5.5f, false, state);
            Assert.Equal("Build", state.sectionName);
            Assert.Equal(Mathf.Lerp(0.15f, 0.75f, 0.375f), state.dropProbability, 4);
            Assert.Equal(127, state.melodyMidiNote);
            // With wrapping off, 12 s is clamped to the 8 s duration.
            Assert.Equal(8f, evaluator.NormalizeTime(12f, false));

            // Ids "a" and "A" count as duplicates, so the duplicate check ignores case.
            analysis.elements = new[] { new MusicElementTrack { elementId = "a" }, new MusicElementTrack { elementId = "A" } };
            Assert.False(analysis.IsValid(out reason));
            Assert.Contains("Duplicate", reason);
            // A zero duration on its own is also enough to make the analysis invalid.
            analysis.durationSeconds = 0f;
            Assert.False(analysis.IsValid(out reason));
        }

        [Fact]
        public void SequenceSavesLoadsAndRefusesAnEmptyPath()
        {
            // The random folder under the temp path does not exist yet, so the save must create
            // the folders it needs.
            string path = Path.Combine(Path.GetTempPath(), "spatial-tests", Path.GetRandomFileName(), "sequence.json");
            SpatialBehaviorSequence sequence = SpatialBehaviorSequence.Create("Song", "Tester");
            sequence.behaviors.Add(new SpatialBehaviorClip { clipId = "chorus", startTime = -2f, duration = 3f, behavior = new SpatialBehavior { trajectoryType = TrajectoryType.Orbit, position = new Vector3(1f, 2f, 3f) } });
            Assert.True(sequence.SaveToFile(path));

            Assert.True(SpatialBehaviorSequence.TryLoadFromFile(path, out SpatialBehaviorSequence loaded));
            Assert.Equal("Song", loaded.title);
            SpatialBehaviorClip clip = Assert.Single(loaded.behaviors);
            // The negative start time of −2 is loaded back as 0. The trajectory duration and type
            // are filled in from the clip's duration and the behavior's trajectoryType.
            Assert.Equal(0f, clip.startTime);
            Assert.Equal(3f, clip.behavior.trajectory.duration);
            Assert.Equal(TrajectoryType.Orbit, clip.behavior.trajectory.type);
            Assert.Equal(new Vector3(1f, 2f, 3f), clip.behavior.position);

            // A blank path, a missing file and truncated JSON each make the save or load return
            // false instead of throwing.
            Assert.False(sequence.SaveToFile(" "));
            Assert.False(SpatialBehaviorSequence.TryLoadFromFile(path + ".missing", out loaded));
            File.WriteAllText(path, "{\"title\": \"Song\", \"behaviors\": [");
            Assert.False(SpatialBehaviorSequence.TryLoadFromFile(path, out loaded));
            // FromJson with no text still returns a sequence whose behaviors list exists and is
            // empty.
            Assert.Empty(SpatialBehaviorSequence.FromJson("").behaviors);
        }

        [Fact]
        public void PresetFillsContextAndPrefersTrajectoriesByRole()
        {
            // The preset is created through ScriptableObject.CreateInstance, as Unity requires for
            // ScriptableObject types, instead of with new.
            SpatialBehaviorPreset preset = ScriptableObject.CreateInstance<SpatialBehaviorPreset>();
            preset.globalIntensity = -1f;
            preset.globalRandomness = 3f;
            preset.conservativeMode = true;
            // CreateContext copies the time it is given and clamps the global values into 0–1: −1
            // becomes 0 and 3 becomes 1.
            SpatialBehaviorContext context = preset.CreateContext(5f);
            Assert.Equal(5f, context.time);
            Assert.Equal(0f, context.globalIntensity);
            Assert.Equal(1f, context.globalRandomness);
            Assert.True(context.conservativeMode);
            // Role names with extra words or different case still map to a preferred trajectory.
            // Bass expects Pulse, which is also the fallback passed in.
            Assert.Equal(TrajectoryType.Expansion, preset.GetPreferredTrajectoryForRole("Ambient Pad", TrajectoryType.Static));
            Assert.Equal(TrajectoryType.Spiral, preset.GetPreferredTrajectoryForRole("ArpeggioStem", TrajectoryType.Static));
            Assert.Equal(TrajectoryType.Sweep, preset.GetPreferredTrajectoryForRole("drum fill", TrajectoryType.Static));
            Assert.Equal(TrajectoryType.Pulse, preset.GetPreferredTrajectoryForRole("Bass", TrajectoryType.Pulse));
        }

        [Fact]
        public void VoiceAdapterConvertsInputAndMissingInput()
        {
            // Input values are deliberately out of range, and commandIntent is null, so the
            // conversion's clamping and null handling can be checked.
            var input = new MockEmbodiedChatVoiceInput { isSpeaking = true, confidence = 2f, normalizedLoudness = 0.3f, voicedProbability = 0.9f, valence = -3f, rms = -1f, arousal = 0.4f, commandIntent = null };
            EmbodiedChatVoiceAdapterResult result = EmbodiedChatVoiceStateAdapter.Convert(input, "host");
            Assert.Equal("host", result.audioObjectState.objectId);
            // Salience must equal the 0.9 given as voicedProbability. Valence −3 clamps to −1,
            // loudness comes out 0, confidence 2 gives model confidence 1, and a null intent
            // becomes an empty string.
            Assert.Equal(0.9f, result.audioObjectState.salience);
            Assert.Equal(-1f, result.audioObjectState.valence);
            Assert.Equal(0f, result.audioObjectState.loudness);
            Assert.True(result.audioObjectState.isActive);
            Assert.Equal(1f, result.voiceState.modelConfidence);
            Assert.Equal(string.Empty, result.voiceState.commandIntent);

            // This overload refills the existing result object. A null input marks it inactive,
            // not speaking, and at zero confidence.
            EmbodiedChatVoiceStateAdapter.Convert(null, result, "host");
            Assert.False(result.audioObjectState.isActive);
            Assert.Equal(0f, result.audioObjectState.confidence);
            Assert.False(result.voiceState.isSpeaking);
        }
    }
}
