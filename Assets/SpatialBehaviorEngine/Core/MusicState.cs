/*
 * Carries the per-element music features that MusicAnalysisEvaluator.Evaluate writes. Its field
 * initializers differ from what Evaluate's reset writes: isActive, elementActivity and
 * analysisConfidence start at true, 1 and 1 here but are reset to false, 0 and 0 there. Evaluate
 * neither resets nor sets keyName and mode. A melodyMidiNote of -1 means no melody note covers the
 * time.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine
{
    [Serializable]
    public class MusicState
    {
        public string elementId = string.Empty;
        public bool isActive = true;
        public float bpm = 120f;
        public float beatPhase;
        public float barPhase;
        public string sectionName = string.Empty;
        public float sectionEnergy;
        public float phrasePosition;
        public float sectionPosition;
        public float dropProbability;
        public string keyName = string.Empty;
        public string mode = string.Empty;
        public string instrumentRole = string.Empty;
        public string stemRole = string.Empty;
        public float elementEnergy;
        public float elementActivity = 1f;
        public float onsetStrength;
        public float salience = 0.5f;
        public float melodyProminence;
        public float analysisConfidence = 1f;
        public int melodyMidiNote = -1;
        public float melodyStrength;
        public float preferredAzimuth;
        public float preferredElevation;
        public float preferredDistance;
    }
}
