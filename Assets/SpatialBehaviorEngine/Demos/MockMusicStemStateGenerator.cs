/*
 * Simulates a six-stem song in time and publishes one music state per stem for other demo
 * components to read. Each frame, the seconds since Start are turned into beats and bars at the
 * configured tempo. Those give beat, bar and phrase phases and a position in a fixed five-section
 * sequence. Section energy and drop probability are looked up by matching keywords in the section
 * name, and each stem then scales the energy by the current section. EnsureStemStates runs before
 * every read and update, so the array always holds six entries that are rewritten in place. An
 * optional UI text shows the timing at a throttled rate.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpatialBehaviorEngine.Demos
{
    public class MockMusicStemStateGenerator : MonoBehaviour
    {
        /// <summary>
        /// Must equal the lengths of stemRoles and instrumentRoles, because UpdateStemState indexes
        /// both with stem indices 0 to StemCount - 1.
        /// </summary>
        private const int StemCount = 6;

        [Tooltip("Tempo used to derive beat and bar phase.")]
        public float bpm = 120f;

        [Tooltip("Number of beats in one bar.")]
        public int beatsPerBar = 4;

        [Tooltip("Number of bars before the mock section advances.")]
        public int barsPerSection = 8;

        [Tooltip("Number of bars in a phrase for phrasePosition.")]
        public int barsPerPhrase = 4;

        [Tooltip("Loop the section sequence when the final section finishes.")]
        public bool loopSections = true;

        [Tooltip("Minimum seconds between debug text refreshes.")]
        public float debugTextRefreshInterval = 0.2f;

        [Tooltip("Optional UI text showing current mock music timing.")]
        public Text debugText;

        [Tooltip("Current generated section, exposed for Inspector debugging.")]
        public string currentSection = "Intro";

        [Tooltip("Runtime-generated stem states. Read these from other demo components.")]
        public MusicState[] stemStates = new MusicState[StemCount];

        /// <summary>
        /// Entry order sets the song's progression. The names are also matched by keyword for
        /// energy and drop probability, so renaming an entry changes its values.
        /// </summary>
        private readonly string[] sectionSequence =
        {
            "Intro",
            "Verse",
            "Chorus",
            "Bridge",
            "Drop"
        };

        private readonly string[] stemRoles =
        {
            "VocalStem",
            "BassStem",
            "DrumStem",
            "PadStem",
            "ArpeggioStem",
            "FxStem"
        };

        private readonly string[] instrumentRoles =
        {
            "Vocal",
            "Bass",
            "Drums",
            "Pad",
            "Arpeggio",
            "FX"
        };

        /// <summary>
        /// Set in Start, so musical time counts from Start rather than from Awake.
        /// </summary>
        private float startTime;
        private int currentSectionIndex;
        private float currentBeatPhase;
        private float currentBarPhase;
        private float nextDebugTextUpdateTime;

        private void Awake()
        {
            // Fills the array during Awake, so a caller that reads it before this component's
            // Start still gets non-null entries.
            EnsureStemStates();
        }

        private void Start()
        {
            startTime = Time.time;
            // At zero seconds, beat and bar phase are 0 and the section is the first entry, Intro.
            UpdateStates(0f);
        }

        private void OnValidate()
        {
            // These clamps keep the divisions in UpdateStates away from zero, and UpdateStates
            // repeats them for values set from code.
            bpm = Mathf.Max(1f, bpm);
            beatsPerBar = Mathf.Max(1, beatsPerBar);
            barsPerSection = Mathf.Max(1, barsPerSection);
            barsPerPhrase = Mathf.Max(1, barsPerPhrase);
            debugTextRefreshInterval = Mathf.Max(0f, debugTextRefreshInterval);
            EnsureStemStates();
        }

        private void Update()
        {
            UpdateStates(Time.time - startTime);
            UpdateDebugText();
        }

        /// <summary>
        /// Returns the live array, not a copy, so its entries change every frame.
        /// </summary>
        public MusicState[] GetCurrentStates()
        {
            EnsureStemStates();
            return stemStates;
        }

        public bool TryGetState(string stemRole, out MusicState state)
        {
            EnsureStemStates();

            for (int i = 0; i < stemStates.Length; i++)
            {
                MusicState candidate = stemStates[i];
                // The match ignores case, so "bassstem" finds "BassStem", and the first match
                // wins.
                if (candidate != null && string.Equals(candidate.stemRole, stemRole, System.StringComparison.OrdinalIgnoreCase))
                {
                    state = candidate;
                    return true;
                }
            }

            state = null;
            return false;
        }

        private void EnsureStemStates()
        {
            if (stemStates == null || stemStates.Length != StemCount)
            {
                stemStates = new MusicState[StemCount];
            }

            for (int i = 0; i < StemCount; i++)
            {
                if (stemStates[i] == null)
                {
                    stemStates[i] = new MusicState();
                }
            }
        }

        private void UpdateStates(float elapsedSeconds)
        {
            EnsureStemStates();

            float safeBpm = Mathf.Max(1f, bpm);
            // At 120 bpm, 3 seconds gives 6 beats; with 4 beats per bar that is 1.5 bars, so beat
            // phase is 0 and bar phase is 0.5.
            float beats = elapsedSeconds * safeBpm / 60f;
            float bars = beats / Mathf.Max(1, beatsPerBar);
            float sectionProgress = GetSectionProgress(bars);

            currentBeatPhase = Mathf.Repeat(beats, 1f);
            currentBarPhase = Mathf.Repeat(bars, 1f);
            currentSectionIndex = GetSectionIndex(bars);
            currentSection = sectionSequence[currentSectionIndex];

            float sectionEnergy = GetSectionEnergy(currentSection);
            // With 1.5 bars and 4 bars per phrase, phrasePosition is 1.5 / 4 = 0.375.
            float phrasePosition = Mathf.Repeat(bars / Mathf.Max(1, barsPerPhrase), 1f);
            float dropProbability = GetDropProbability(currentSection, sectionProgress);

            for (int i = 0; i < StemCount; i++)
            {
                // currentSection must already be set at this point, because GetStemEnergyScale
                // reads the field and not an argument.
                UpdateStemState(stemStates[i], i, sectionEnergy, phrasePosition, dropProbability);
            }
        }

        private int GetSectionIndex(float bars)
        {
            // With 8 bars per section, bar 17.2 gives raw index 2 (Chorus). At bar 40 the raw
            // index is 5: looping turns it into 5 % 5 = 0 (Intro), while clamping holds it at 4
            // (Drop).
            int rawIndex = Mathf.FloorToInt(bars / Mathf.Max(1, barsPerSection));
            if (loopSections)
            {
                return Mathf.Abs(rawIndex) % sectionSequence.Length;
            }

            return Mathf.Clamp(rawIndex, 0, sectionSequence.Length - 1);
        }

        private float GetSectionProgress(float bars)
        {
            // Fraction of the way through the current section; bar 17.2 with 8 bars per section
            // gives 2.15, so progress is 0.15.
            return Mathf.Repeat(bars / Mathf.Max(1, barsPerSection), 1f);
        }

        private void UpdateStemState(
            MusicState state,
            int stemIndex,
            float sectionEnergy,
            float phrasePosition,
            float dropProbability)
        {
            state.bpm = bpm;
            state.beatPhase = currentBeatPhase;
            state.barPhase = currentBarPhase;
            state.sectionName = currentSection;
            // A Chorus drum stem gets 0.85 × 1 = 0.85, and an Intro drum stem gets 0.35 × 0.35 =
            // 0.1225. Clamp01 caps any product above 1.
            state.sectionEnergy = Mathf.Clamp01(sectionEnergy * GetStemEnergyScale(stemIndex));
            state.phrasePosition = phrasePosition;
            state.dropProbability = dropProbability;
            // Key and mode are fixed for every stem and every section.
            state.keyName = "C";
            state.mode = "minor";
            state.instrumentRole = instrumentRoles[stemIndex];
            state.stemRole = stemRoles[stemIndex];
        }

        private float GetStemEnergyScale(int stemIndex)
        {
            // Each scale depends on the current section. The vocal stem, for example, drops to
            // 0.55 in Intro and Drop and is 0.95 otherwise.
            switch (stemIndex)
            {
                case 0:
                    return IsIntroOrDrop() ? 0.55f : 0.95f;
                case 1:
                    return IsIntro() ? 0.45f : 0.9f;
                case 2:
                    return IsIntro() ? 0.35f : 1f;
                case 3:
                    return IsDrop() ? 0.6f : 0.85f;
                case 4:
                    return IsVerseOrChorus() ? 0.9f : 0.55f;
                case 5:
                    return IsChorusOrDrop() ? 1f : 0.35f;
                default:
                    return 1f;
            }
        }

        private float GetSectionEnergy(string sectionName)
        {
            // Checks run in order and match substrings, so a name holding several keywords takes
            // the first one listed. A name with no keyword gets 0.5.
            if (Contains(sectionName, "intro")) return 0.35f;
            if (Contains(sectionName, "verse")) return 0.55f;
            if (Contains(sectionName, "chorus")) return 0.85f;
            if (Contains(sectionName, "bridge")) return 0.45f;
            if (Contains(sectionName, "drop")) return 1f;
            return 0.5f;
        }

        private float GetDropProbability(string sectionName, float sectionProgress)
        {
            if (Contains(sectionName, "drop")) return 1f;
            // Chorus rises from 0.35 at the section start to 0.75 at its end, so halfway through
            // it is 0.55. Intro and Verse fall through to 0.05.
            if (Contains(sectionName, "chorus")) return Mathf.Lerp(0.35f, 0.75f, sectionProgress);
            if (Contains(sectionName, "bridge")) return Mathf.Lerp(0.15f, 0.55f, sectionProgress);
            return 0.05f;
        }

        private void UpdateDebugText()
        {
            if (debugText == null)
            {
                return;
            }

            // An interval of 0 refreshes every frame. Unscaled time keeps the throttle running
            // even when the time scale is 0.
            if (debugTextRefreshInterval > 0f && Time.unscaledTime < nextDebugTextUpdateTime)
            {
                return;
            }

            nextDebugTextUpdateTime = Time.unscaledTime + debugTextRefreshInterval;
            debugText.text =
                "Mock Music Stem State Generator\n" +
                "BPM: " + bpm.ToString("0.0") + "\n" +
                "Section: " + currentSection + "\n" +
                "Beat Phase: " + currentBeatPhase.ToString("0.00") + "\n" +
                "Bar Phase: " + currentBarPhase.ToString("0.00") + "\n" +
                "Stems: Vocal, Bass, Drum, Pad, Arpeggio, FX";
        }

        private bool IsIntro()
        {
            return Contains(currentSection, "intro");
        }

        private bool IsDrop()
        {
            return Contains(currentSection, "drop");
        }

        private bool IsIntroOrDrop()
        {
            return IsIntro() || IsDrop();
        }

        private bool IsVerseOrChorus()
        {
            return Contains(currentSection, "verse") || Contains(currentSection, "chorus");
        }

        private bool IsChorusOrDrop()
        {
            return Contains(currentSection, "chorus") || IsDrop();
        }

        private static bool Contains(string value, string token)
        {
            // Null or empty values never match, and the match ignores case.
            return !string.IsNullOrEmpty(value) && value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
