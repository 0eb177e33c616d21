/*
 * Reads a MusicArrangementAnalysis at a point in song time and fills a MusicState supplied by the
 * caller for one element track. Evaluate first resets the target and maps the time into the song
 * with NormalizeTime. It then derives beat, bar and phrase phases from bpm, looks up the section,
 * the element's event and the melody note covering that time, and copies their values across. Each
 * lookup is a linear scan that returns the first match in array order. The analysis is held by
 * reference and is not modified here.
 */
using UnityEngine;

namespace SpatialBehaviorEngine
{
    public class MusicAnalysisEvaluator
    {
        readonly MusicArrangementAnalysis analysis;

        public MusicAnalysisEvaluator(MusicArrangementAnalysis analysis)
        {
            this.analysis = analysis;
        }

        /// <summary>
        /// Returns 0 when there is no analysis or no positive duration. Example with
        /// durationSeconds 180: time 200 gives 180 without loop and 20 with loop, and negative
        /// times become 0 either way. A clamped time of exactly 180 falls outside any range ending
        /// at 180, because Contains excludes its end.
        /// </summary>
        public float NormalizeTime(float time, bool loop)
        {
            if (analysis == null || analysis.durationSeconds <= 0f)
                return 0f;

            if (!loop)
                return Mathf.Clamp(time, 0f, analysis.durationSeconds);

            return Mathf.Repeat(Mathf.Max(0f, time), analysis.durationSeconds);
        }

        public void Evaluate(MusicElementTrack element, float time, bool loop, MusicState target)
        {
            if (target == null)
                return;

            // The reset runs before the null checks, so a missing analysis or element leaves the
            // target at reset values rather than values from a previous call.
            ResetState(target);
            if (analysis == null || element == null)
                return;

            float songTime = NormalizeTime(time, loop);
            // Example: bpm 120, beatsPerBar 4, barsPerPhrase 4 and songTime 10.25 give 20.5 beats
            // and 5.125 bars, so beatPhase is 0.5, barPhase 0.125 and phrasePosition 0.28125. The
            // Max guards keep a zero value from causing a division by zero.
            float beats = songTime * Mathf.Max(1f, analysis.bpm) / 60f;
            float bars = beats / Mathf.Max(1, analysis.beatsPerBar);
            MusicSectionSegment section = FindSection(songTime);
            MusicElementEvent activeEvent = FindElementEvent(element, songTime);
            MelodyNoteEvent melody = FindMelodyNote(songTime);

            target.elementId = element.elementId;
            target.bpm = analysis.bpm;
            target.beatPhase = Mathf.Repeat(beats, 1f);
            target.barPhase = Mathf.Repeat(bars, 1f);
            target.phrasePosition = Mathf.Repeat(bars / Mathf.Max(1, analysis.barsPerPhrase), 1f);
            target.stemRole = element.stemRole;
            target.instrumentRole = element.instrumentRole;
            target.preferredAzimuth = element.preferredAzimuth;
            target.preferredElevation = element.preferredElevation;
            target.preferredDistance = element.preferredDistance;

            if (section != null)
            {
                // The section type wins, and the label is used only when the type is empty.
                target.sectionName = string.IsNullOrEmpty(section.sectionType) ? section.label : section.sectionType;
                target.sectionEnergy = section.energy;
                target.sectionPosition = section.duration > 0f ? Mathf.Clamp01((songTime - section.startTime) / section.duration) : 0f;
                target.dropProbability = GetDropProbability(section, target.sectionPosition);
            }

            if (activeEvent != null)
            {
                // Both activity and confidence must clear small thresholds. When no event covers
                // the time, isActive stays false from the reset.
                target.isActive = activeEvent.activity > 0.001f && activeEvent.confidence > 0.05f;
                target.elementEnergy = activeEvent.energy;
                target.elementActivity = activeEvent.activity;
                target.onsetStrength = activeEvent.onsetStrength;
                target.salience = activeEvent.salience;
                target.melodyProminence = activeEvent.melodyProminence;
                target.analysisConfidence = activeEvent.confidence;
            }

            if (melody != null)
            {
                target.melodyMidiNote = melody.midiNote;
                // Strength is weighted by confidence, so 0.8 and 0.5 give 0.4.
                target.melodyStrength = melody.strength * melody.confidence;
            }
        }

        public MusicSectionSegment FindSection(float songTime)
        {
            if (analysis == null || analysis.sections == null)
                return null;

            for (int i = 0; i < analysis.sections.Length; i++)
            {
                MusicSectionSegment section = analysis.sections[i];
                if (section != null && section.Contains(songTime))
                    return section;
            }

            return null;
        }

        public MelodyNoteEvent FindMelodyNote(float songTime)
        {
            if (analysis == null || analysis.melody == null)
                return null;

            for (int i = 0; i < analysis.melody.Length; i++)
            {
                MelodyNoteEvent note = analysis.melody[i];
                if (note != null && note.Contains(songTime))
                    return note;
            }

            return null;
        }

        static MusicElementEvent FindElementEvent(MusicElementTrack element, float songTime)
        {
            if (element.events == null)
                return null;

            for (int i = 0; i < element.events.Length; i++)
            {
                MusicElementEvent activeEvent = element.events[i];
                if (activeEvent != null && activeEvent.Contains(songTime))
                    return activeEvent;
            }

            return null;
        }

        /// <summary>
        /// Only sectionType is checked, as a case-insensitive substring. Order matters: "prechorus"
        /// contains "chorus", so the build test must run before the chorus test. A build section
        /// halfway through (position 0.5) yields 0.45.
        /// </summary>
        static float GetDropProbability(MusicSectionSegment section, float sectionPosition)
        {
            if (Contains(section.sectionType, "drop"))
                return 1f;
            if (Contains(section.sectionType, "build") || Contains(section.sectionType, "prechorus") || Contains(section.sectionType, "pre-chorus"))
                return Mathf.Lerp(0.15f, 0.75f, sectionPosition);
            if (Contains(section.sectionType, "chorus") || Contains(section.sectionType, "hook"))
                return 0.55f;
            return 0.05f;
        }

        static void ResetState(MusicState target)
        {
            target.elementId = string.Empty;
            // The reset writes zeros and empty strings even where MusicState's own field
            // initializers differ. It uses 120 bpm as the tempo and -1 to mean no melody note.
            target.bpm = 120f;
            target.beatPhase = 0f;
            target.barPhase = 0f;
            target.phrasePosition = 0f;
            target.isActive = false;
            target.sectionName = string.Empty;
            target.sectionEnergy = 0f;
            target.sectionPosition = 0f;
            target.dropProbability = 0f;
            target.instrumentRole = string.Empty;
            target.stemRole = string.Empty;
            target.elementEnergy = 0f;
            target.elementActivity = 0f;
            target.onsetStrength = 0f;
            target.salience = 0f;
            target.melodyProminence = 0f;
            target.analysisConfidence = 0f;
            target.melodyMidiNote = -1;
            target.melodyStrength = 0f;
            target.preferredAzimuth = 0f;
            target.preferredElevation = 0f;
            target.preferredDistance = 0f;
        }

        static bool Contains(string value, string token)
        {
            // Null or empty values never match.
            return !string.IsNullOrEmpty(value) && value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
