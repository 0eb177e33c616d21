/*
 * Keeps a bounded in-memory list of user feedback events and serializes it to JSON on request.
 * Each typed Log helper builds an event with PreferenceEvent.Create, fills the fields that apply
 * to it and passes it to Log. Log fills in a missing timestamp and source, appends the event and
 * then drops the oldest entries beyond the limit. ExportToJson wraps the list with an export time
 * and source in a serializable container for JsonUtility. SaveToFile writes that JSON to a path,
 * and ExportToDefaultPath targets the app's persistent data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SpatialBehaviorEngine
{
    /// <summary>
    /// Collects lightweight in-app feedback events and can export them as JSON.
    /// This does not change generated behavior or send data anywhere by itself.
    /// </summary>
    public class PreferenceLogger : MonoBehaviour
    {
        [Tooltip("Source label stored with events from this logger.")]
        public string source = "SpatialBehaviorEngine";

        /// <summary>
        /// Applied only when Log runs TrimToLimit, which treats values below 1 as 1, so lowering it
        /// from code has no effect until the next event is logged.
        /// </summary>
        [Tooltip("Maximum number of events retained in memory.")]
        public int maxEventsInMemory = 512;

        [Tooltip("Optional file name used by ExportToDefaultPath.")]
        public string exportFileName = "spatial_preference_events.json";

        /// <summary>
        /// Serialized so the retained events persist with the component; Log, Count, Clear and
        /// ExportToJson all guard against the list being null.
        /// </summary>
        [SerializeField]
        private List<PreferenceEvent> events = new List<PreferenceEvent>();

        /// <summary>
        /// A read-only view over the live list, so it reflects every later Log, trim and Clear.
        /// </summary>
        public IReadOnlyList<PreferenceEvent> Events => events;
        public int Count => events == null ? 0 : events.Count;

        /// <summary>
        /// These event type strings are stored in each event and written into exported JSON, so
        /// renaming one changes the data consumers read.
        /// </summary>
        public const string PresetSelected = "preset_selected";
        public const string GlobalIntensityChanged = "global_intensity_changed";
        public const string ConservativeModeToggled = "conservative_mode_toggled";
        public const string LockMainMelodyToggled = "lock_main_melody_toggled";
        public const string BehaviorAccepted = "behavior_accepted_saved";
        public const string BehaviorRejected = "behavior_rejected_reset";
        public const string ManualParameterChanged = "manual_parameter_changed";

        private void OnValidate()
        {
            // Editor-side clamp: values below 1 become 1, and a blank or whitespace file name
            // reverts to the default name.
            maxEventsInMemory = Mathf.Max(1, maxEventsInMemory);
            exportFileName = string.IsNullOrWhiteSpace(exportFileName)
                ? "spatial_preference_events.json"
                : exportFileName;
        }

        public void Log(PreferenceEvent preferenceEvent)
        {
            if (preferenceEvent == null)
            {
                return;
            }

            if (events == null)
            {
                events = new List<PreferenceEvent>();
            }

            // Events that arrive with a timestamp or source keep them; otherwise the time is
            // stamped in UTC using the round-trip "o" format.
            if (string.IsNullOrEmpty(preferenceEvent.timestamp))
            {
                preferenceEvent.timestamp = DateTime.UtcNow.ToString("o");
            }

            if (string.IsNullOrEmpty(preferenceEvent.source))
            {
                preferenceEvent.source = source ?? string.Empty;
            }

            // Append first, then trim: with the limit at 512, the 513th event causes index 0 to be
            // removed, so the oldest event is always dropped first.
            events.Add(preferenceEvent);
            TrimToLimit();
        }

        public void LogPresetSelected(string presetName, int presetIndex)
        {
            var evt = PreferenceEvent.Create(PresetSelected, source);
            evt.parameterName = "preset";
            evt.stringValue = presetName ?? string.Empty;
            // Negative indexes are stored as 0, so -1 is logged as 0.
            evt.numericValue = Mathf.Max(0, presetIndex);
            evt.presetName = presetName ?? string.Empty;
            Log(evt);
        }

        public void LogGlobalIntensityChanged(float value)
        {
            // Negative intensities are logged as 0.
            LogNumeric(GlobalIntensityChanged, "globalIntensity", Mathf.Max(0f, value));
        }

        public void LogConservativeModeToggled(bool value)
        {
            LogBoolean(ConservativeModeToggled, "conservativeMode", value);
        }

        public void LogLockMainMelodyToggled(bool value)
        {
            LogBoolean(LockMainMelodyToggled, "lockMainVoiceOrMelody", value);
        }

        public void LogBehaviorAccepted(string targetId, string presetName, string note = "")
        {
            LogDecision(BehaviorAccepted, targetId, presetName, note);
        }

        public void LogBehaviorRejected(string targetId, string presetName, string note = "")
        {
            LogDecision(BehaviorRejected, targetId, presetName, note);
        }

        /// <summary>
        /// The float and bool overloads differ only in which value field they set; the other value
        /// field is left as Create produced it.
        /// </summary>
        public void LogManualParameterChanged(string parameterName, float value, string presetName = "")
        {
            var evt = PreferenceEvent.Create(ManualParameterChanged, source);
            evt.parameterName = parameterName ?? string.Empty;
            evt.numericValue = value;
            evt.presetName = presetName ?? string.Empty;
            Log(evt);
        }

        public void LogManualParameterChanged(string parameterName, bool value, string presetName = "")
        {
            var evt = PreferenceEvent.Create(ManualParameterChanged, source);
            evt.parameterName = parameterName ?? string.Empty;
            evt.boolValue = value;
            evt.presetName = presetName ?? string.Empty;
            Log(evt);
        }

        /// <summary>
        /// Keeps the same list instance and does not touch any file already written.
        /// </summary>
        public void Clear()
        {
            if (events != null)
            {
                events.Clear();
            }
        }

        public string ExportToJson(bool prettyPrint = true)
        {
            // createdAt is the export time, not the time of the first event, and the collection
            // holds a reference to the live list rather than a copy.
            var collection = new PreferenceEventCollection
            {
                createdAt = DateTime.UtcNow.ToString("o"),
                source = source ?? string.Empty,
                events = events ?? new List<PreferenceEvent>()
            };

            // JsonUtility can only serialize the container because it is marked Serializable;
            // prettyPrint controls indentation only.
            return JsonUtility.ToJson(collection, prettyPrint);
        }

        public bool SaveToFile(string path, bool prettyPrint = true)
        {
            try
            {
                // A null, empty or whitespace path returns false without attempting a write.
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                // For a bare file name the directory part is empty, so no folder is created and
                // the file goes to the process's current directory; missing folders on the path
                // are created first.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Replaces any existing file at the path with the full current export.
                File.WriteAllText(path, ExportToJson(prettyPrint));
                return true;
            }
            catch (IOException)
            {
                // IO, access and unsupported-path failures all become a false result; exception
                // types not listed here propagate to the caller.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        public bool ExportToDefaultPath(bool prettyPrint = true)
        {
            // exportFileName may include subfolders, and SaveToFile creates them beneath
            // persistentDataPath.
            string path = Path.Combine(Application.persistentDataPath, exportFileName);
            return SaveToFile(path, prettyPrint);
        }

        private void LogNumeric(string eventType, string parameterName, float value)
        {
            var evt = PreferenceEvent.Create(eventType, source);
            evt.parameterName = parameterName;
            evt.numericValue = value;
            Log(evt);
        }

        private void LogBoolean(string eventType, string parameterName, bool value)
        {
            var evt = PreferenceEvent.Create(eventType, source);
            evt.parameterName = parameterName;
            evt.boolValue = value;
            Log(evt);
        }

        private void LogDecision(string eventType, string targetId, string presetName, string note)
        {
            var evt = PreferenceEvent.Create(eventType, source, targetId);
            evt.presetName = presetName ?? string.Empty;
            evt.note = note ?? string.Empty;
            Log(evt);
        }

        private void TrimToLimit()
        {
            // The limit is recomputed on each call so edits made to maxEventsInMemory at runtime
            // take effect; each RemoveAt(0) shifts the remaining list.
            int limit = Mathf.Max(1, maxEventsInMemory);
            while (events.Count > limit)
            {
                events.RemoveAt(0);
            }
        }

        [Serializable]
        private class PreferenceEventCollection
        {
            public string createdAt = string.Empty;
            public string source = string.Empty;
            public List<PreferenceEvent> events = new List<PreferenceEvent>();
        }
    }
}
