/*
 * Holds a serializable analysis of a song arrangement: tempo and meter, a timeline of sections,
 * per-element tracks of events, and a melody line, each placed by start time and duration.
 * ClampValues repairs the data in place, replacing null arrays with empty ones and forcing times
 * and scores into range. IsValid only inspects the data and reports the first problem it finds.
 * The two are independent, so a caller that wants both must call both. Every timed type uses the
 * same half-open Contains test, and the evaluator's lookups rely on it.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class MusicArrangementAnalysis
    {
        public int schemaVersion = 1;
        public string analysisId = string.Empty;
        public float bpm = 120f;
        public int beatsPerBar = 4;
        public int barsPerPhrase = 4;
        public float durationSeconds;
        public MusicSectionSegment[] sections = new MusicSectionSegment[0];
        public MusicElementTrack[] elements = new MusicElementTrack[0];
        public MelodyNoteEvent[] melody = new MelodyNoteEvent[0];

        /// <summary>
        /// Lower bounds of 1 on bpm and on the meter counts keep later divisions by them away from
        /// zero.
        /// </summary>
        public void ClampValues()
        {
            durationSeconds = Mathf.Max(0f, durationSeconds);
            bpm = Mathf.Max(1f, bpm);
            beatsPerBar = Mathf.Max(1, beatsPerBar);
            barsPerPhrase = Mathf.Max(1, barsPerPhrase);
            ClampSections();
            ClampElements();
            ClampMelody();
        }

        /// <summary>
        /// Checks run in order: a positive duration, at least one element, then for each element a
        /// non-empty elementId that no later element repeats, compared ignoring case. Nothing is
        /// clamped or changed, and null sections or melody are not checked. Example: ids "Bass" and
        /// "bass" fail as duplicates.
        /// </summary>
        public bool IsValid(out string reason)
        {
            if (durationSeconds <= 0f)
            {
                reason = "durationSeconds must be greater than zero.";
                return false;
            }

            if (elements == null || elements.Length == 0)
            {
                reason = "At least one analyzed element track is required.";
                return false;
            }

            for (int i = 0; i < elements.Length; i++)
            {
                MusicElementTrack element = elements[i];
                if (element == null || string.IsNullOrEmpty(element.elementId))
                {
                    reason = "Every analyzed element needs a stable elementId.";
                    return false;
                }

                // Comparing each element only with the ones after it visits every pair once. A
                // null later entry is skipped here but fails on its own turn of the outer loop.
                for (int j = i + 1; j < elements.Length; j++)
                {
                    if (elements[j] != null && string.Equals(element.elementId, elements[j].elementId, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "Duplicate elementId: " + element.elementId;
                        return false;
                    }
                }
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// The match ignores case and the first one wins. An empty id or a null array gives null.
        /// </summary>
        public MusicElementTrack FindElement(string elementId)
        {
            if (elements == null || string.IsNullOrEmpty(elementId))
                return null;

            for (int i = 0; i < elements.Length; i++)
            {
                MusicElementTrack element = elements[i];
                if (element != null && string.Equals(element.elementId, elementId, StringComparison.OrdinalIgnoreCase))
                    return element;
            }

            return null;
        }

        void ClampSections()
        {
            if (sections == null)
            {
                sections = new MusicSectionSegment[0];
                return;
            }

            for (int i = 0; i < sections.Length; i++)
            {
                MusicSectionSegment section = sections[i];
                // Null entries are left in place and skipped, so readers still have to test each
                // entry for null.
                if (section == null)
                    continue;

                section.startTime = Mathf.Max(0f, section.startTime);
                section.duration = Mathf.Max(0f, section.duration);
                section.energy = Mathf.Clamp01(section.energy);
                section.emotionalIntensity = Mathf.Clamp01(section.emotionalIntensity);
            }
        }

        void ClampElements()
        {
            if (elements == null)
            {
                elements = new MusicElementTrack[0];
                return;
            }

            for (int i = 0; i < elements.Length; i++)
            {
                MusicElementTrack element = elements[i];
                if (element == null)
                    continue;

                // Azimuth is limited to -180..180, elevation to -90..90 and distance to
                // non-negative values. Events get non-negative times and scores in 0..1.
                element.preferredAzimuth = Mathf.Clamp(element.preferredAzimuth, -180f, 180f);
                element.preferredElevation = Mathf.Clamp(element.preferredElevation, -90f, 90f);
                element.preferredDistance = Mathf.Max(0f, element.preferredDistance);
                // A null event list becomes empty, and continue skips the event loop for that
                // element.
                if (element.events == null)
                {
                    element.events = new MusicElementEvent[0];
                    continue;
                }

                for (int j = 0; j < element.events.Length; j++)
                {
                    MusicElementEvent activeEvent = element.events[j];
                    if (activeEvent == null)
                        continue;

                    activeEvent.startTime = Mathf.Max(0f, activeEvent.startTime);
                    activeEvent.duration = Mathf.Max(0f, activeEvent.duration);
                    activeEvent.energy = Mathf.Clamp01(activeEvent.energy);
                    activeEvent.activity = Mathf.Clamp01(activeEvent.activity);
                    activeEvent.onsetStrength = Mathf.Clamp01(activeEvent.onsetStrength);
                    activeEvent.salience = Mathf.Clamp01(activeEvent.salience);
                    activeEvent.melodyProminence = Mathf.Clamp01(activeEvent.melodyProminence);
                    activeEvent.confidence = Mathf.Clamp01(activeEvent.confidence);
                }
            }
        }

        void ClampMelody()
        {
            if (melody == null)
            {
                melody = new MelodyNoteEvent[0];
                return;
            }

            for (int i = 0; i < melody.Length; i++)
            {
                MelodyNoteEvent note = melody[i];
                if (note == null)
                    continue;

                note.startTime = Mathf.Max(0f, note.startTime);
                note.duration = Mathf.Max(0f, note.duration);
                // Note numbers are kept within the 0..127 MIDI range.
                note.midiNote = Mathf.Clamp(note.midiNote, 0, 127);
                note.strength = Mathf.Clamp01(note.strength);
                note.confidence = Mathf.Clamp01(note.confidence);
            }
        }
    }

    [Serializable]
    public class MusicSectionSegment
    {
        public string sectionId = string.Empty;
        /// <summary>
        /// The default "Unknown" contains none of the tokens the evaluator looks for, so it scores
        /// the base drop probability of 0.05.
        /// </summary>
        public string sectionType = "Unknown";
        public string label = string.Empty;
        public float startTime;
        public float duration;
        public float energy = 0.5f;
        public float emotionalIntensity = 0.5f;

        /// <summary>
        /// Uses the half-open range [startTime, startTime + duration). A section ending at 10 does
        /// not contain 10, so back-to-back sections never both match, and a zero duration contains
        /// nothing.
        /// </summary>
        public bool Contains(float time)
        {
            return time >= startTime && time < startTime + duration;
        }
    }

    [Serializable]
    public class MusicElementTrack
    {
        public string elementId = string.Empty;
        public string stemRole = string.Empty;
        public string instrumentRole = string.Empty;
        public float preferredAzimuth;
        public float preferredElevation;
        public float preferredDistance = 2f;
        public MusicElementEvent[] events = new MusicElementEvent[0];
    }

    [Serializable]
    public class MusicElementEvent
    {
        public float startTime;
        public float duration;
        public float energy;
        public float activity;
        public float onsetStrength;
        public float salience = 0.5f;
        public float melodyProminence;
        /// <summary>
        /// A confidence of 1 by default lets an event that omits it pass the confidence part of the
        /// evaluator's activity test.
        /// </summary>
        public float confidence = 1f;

        public bool Contains(float time)
        {
            return time >= startTime && time < startTime + duration;
        }
    }

    [Serializable]
    public class MelodyNoteEvent
    {
        public float startTime;
        public float duration;
        public int midiNote = 60;
        public float strength = 0.5f;
        public float confidence = 1f;

        public bool Contains(float time)
        {
            return time >= startTime && time < startTime + duration;
        }
    }
}
