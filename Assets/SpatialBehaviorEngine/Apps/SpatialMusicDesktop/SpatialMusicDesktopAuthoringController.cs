/*
 * Connects a desktop panel of preset, intensity and toggle controls to a spatial-music runtime
 * controller, and runs a queue of song imports. Each picked audio file becomes a job with an
 * optional row view. A coroutine polls a background processor for events, hands it one job at a
 * time once the worker reports ready, and loads the finished manifest into the runtime's song
 * library. A blocking overlay covers only the first job ever queued, until that job completes or
 * fails. Authoring changes go through ApplyAuthoringOverrides, and status text is sent to the
 * status label, the beginner experience and the import button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using SpatialBehaviorEngine.SpatialMusic;
using SpatialBehaviorEngine.SpatialMusic.Authoring;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>
    /// Desktop-only Unity-facing authoring shell for SpatialMusic.
    /// It owns UI event wiring and delegates all actual music/playback behavior
    /// to RealSongSpatialMusicDemoController.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class SpatialMusicDesktopAuthoringController : MonoBehaviour
    {
        [Header("Existing spatial-music runtime")]
        public RealSongSpatialMusicDemoController spatialMusicController;
        /// <summary>
        /// Optional. When present, it receives every status message, and when its simple mode is
        /// active it takes over applying the authoring shape.
        /// </summary>
        public SpatialMusicDesktopBeginnerExperience beginnerExperience;

        [Header("Desktop authoring controls")]
        public Dropdown presetDropdown;
        public Slider globalIntensitySlider;
        public Text globalIntensityValueText;
        public Toggle conservativeModeToggle;
        public Toggle lockMainMelodyToggle;
        public Button playButton;
        public Button resetButton;
        public Button exportBehaviorJsonButton;
        public RealSongSongImportButton songImportButton;
        public Text statusText;

        [Header("Song import queue")]
        public RectTransform importQueuePanel;
        public Transform importQueueContent;
        public GameObject importQueueScrollView;
        public SpatialMusicImportQueueRowView importQueueRowTemplate;
        public Text importQueueEmptyText;
        /// <summary>
        /// Toggled through its interactable and blocksRaycasts flags, so while it is visible it
        /// swallows input to the UI behind it.
        /// </summary>
        public CanvasGroup firstSongBlockingOverlay;
        public Slider firstSongWarmupProgress;
        public Text firstSongWarmupStatusText;

        /// <summary>
        /// Guards RegisterListeners and UnregisterListeners so each listener is added and removed
        /// at most once.
        /// </summary>
        private bool listenersRegistered;
        /// <summary>
        /// Re-entrancy guard that stops a second file picker from opening while one is open.
        /// </summary>
        private bool isPickingSong;

        /// <summary>
        /// jobId matches processor events to this job, sourcePath is its key in queuedSourcePaths,
        /// manifestPath is where the processor writes its result, and view is null when no row
        /// template is assigned.
        /// </summary>
        private sealed class SongImportJob
        {
            public string jobId;
            public string sourcePath;
            public string manifestPath;
            public SpatialMusicImportQueueRowView view;
        }

        /// <summary>
        /// The array index doubles as the rule profile: ApplyPreset passes it to SetRuleProfile,
        /// and SetPresetDefaults casts it to RealSongRuleProfile, so the order must match that
        /// enum.
        /// </summary>
        private static readonly string[] PresetNames =
        {
            "Comfortable",
            "Vocal Focus",
            "Beat Driven",
            "Immersive"
        };

        /// <summary>
        /// Jobs waiting for the processor; the one being worked on is moved out into activeImport.
        /// </summary>
        private readonly Queue<SongImportJob> pendingImports = new Queue<SongImportJob>();
        /// <summary>
        /// Case-insensitive, so "C:\Music\a.mp3" and "c:\music\A.MP3" count as one source. A path
        /// is removed when its job ends, so the same file can be imported again later.
        /// </summary>
        private readonly HashSet<string> queuedSourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only by a worker_ready event and cleared whenever a new processor starts; no job is
        /// dispatched until it is true.
        /// </summary>
        private bool workerReady;
        /// <summary>
        /// Once true it stays true, so the blocking overlay is shown at most once for the
        /// component's lifetime.
        /// </summary>
        private bool firstImportResolved;
        private bool firstSongProgressStarted;
        private string firstBlockingJobId = string.Empty;
        /// <summary>
        /// Non-null while the queue coroutine runs; EnsureProcessorRunning checks it so only one
        /// processor and loop exist at a time.
        /// </summary>
        private Coroutine processorRoutine;
        private SpatialMusicDesktopProcessor runningProcessor;
        /// <summary>
        /// The single job handed to the processor. It stays set through loading as well, so the
        /// next job waits until the load finishes.
        /// </summary>
        private SongImportJob activeImport;

        private void Start()
        {
            if (spatialMusicController == null)
            {
                spatialMusicController = FindAnyObjectByType<RealSongSpatialMusicDemoController>();
            }

            if (beginnerExperience == null)
            {
                beginnerExperience = FindAnyObjectByType<SpatialMusicDesktopBeginnerExperience>();
            }

            // Without the runtime, none of the handlers can work. Returning here also skips all
            // listener and import wiring, so the controls stay inert.
            if (spatialMusicController == null)
            {
                SetStatus("Spatial music runtime was not found.");
                enabled = false;
                return;
            }

            ConfigureControls();
            RegisterListeners();
            ConfigureRecordingSaveButton();

            if (songImportButton != null)
            {
                // The import button forwards its click to BeginImportSong. OnDestroy clears this
                // handler so the button stops calling into a destroyed component.
                songImportButton.SetRuntimeHandler(BeginImportSong);
            }

            // Pushes the starting lock-melody state, or the beginner shape, to the runtime before
            // any user input.
            ApplyAuthoringOverrides();
            SetStatus(spatialMusicController.HasLoadedSong
                ? "Desktop authoring shell ready."
                : "Import a song to create stems and begin authoring.");
        }

        /// <summary>
        /// Stops the queue coroutine first and then disposes the processor. Jobs still pending at
        /// that point are dropped without their rows being updated.
        /// </summary>
        private void OnDestroy()
        {
            UnregisterListeners();

            if (songImportButton != null)
            {
                songImportButton.SetRuntimeHandler(null);
            }

            if (processorRoutine != null)
            {
                StopCoroutine(processorRoutine);
                processorRoutine = null;
            }

            runningProcessor?.Dispose();
            runningProcessor = null;
        }

        /// <summary>
        /// The index is clamped, so 7 becomes 3 ("Immersive") and -1 becomes 0. The controls are
        /// set to the preset defaults before the profile and overrides are applied, so
        /// ApplyAuthoringOverrides reads the lock toggle's new value.
        /// </summary>
        public void ApplyPreset(int presetIndex)
        {
            var clamped = Mathf.Clamp(presetIndex, 0, PresetNames.Length - 1);
            if (presetDropdown != null)
            {
                // SetValueWithoutNotify syncs the dropdown when this is called from code, such as
                // ResetAuthoring, without raising onValueChanged and re-entering this method.
                presetDropdown.SetValueWithoutNotify(clamped);
            }

            SetPresetDefaults(clamped);
            spatialMusicController.SetRuleProfile(clamped);
            ApplyAuthoringOverrides();
            SetStatus("Preset: " + PresetNames[clamped]);
        }

        /// <summary>
        /// Clamped to the slider's 0 to 2 range; the label then shows the stored value with two
        /// decimals.
        /// </summary>
        public void ApplyGlobalIntensity(float value)
        {
            if (globalIntensitySlider != null)
            {
                globalIntensitySlider.SetValueWithoutNotify(Mathf.Clamp(value, 0f, 2f));
            }

            UpdateValueLabels();
            ApplyAuthoringOverrides();
        }

        public void ApplyConservativeMode(bool enabledValue)
        {
            if (conservativeModeToggle != null)
            {
                // Updates the toggle without notifying, so a call from the toggle's own listener
                // does not loop.
                conservativeModeToggle.SetIsOnWithoutNotify(enabledValue);
            }
            ApplyAuthoringOverrides();
        }

        public void ApplyLockMainMelody(bool enabledValue)
        {
            if (lockMainMelodyToggle != null)
            {
                lockMainMelodyToggle.SetIsOnWithoutNotify(enabledValue);
            }
            ApplyAuthoringOverrides();
        }

        public void TogglePlay()
        {
            // The runtime is only asked to play once a song has been loaded into it.
            if (!spatialMusicController.HasLoadedSong)
            {
                SetStatus("Import a song before starting playback.");
                return;
            }

            spatialMusicController.TogglePlayPause();
            SetStatus(spatialMusicController.IsPlaying ? "Playback playing." : "Playback paused.");
        }

        public void ResetAuthoring()
        {
            // ApplyPreset sets its own status, which the message below overwrites.
            ApplyPreset(0);
            if (spatialMusicController.HasLoadedSong)
            {
                spatialMusicController.RestartSong();
                SetStatus("Authoring controls reset; playback restarted.");
            }
            else
            {
                SetStatus("Authoring controls reset. Import a song to begin.");
            }
        }

        public void ExportBehaviorJsonPlaceholder()
        {
            // Minimal desktop-only behavior sequence export surface.
            var sequence = SpatialBehaviorSequence.Create("SpatialMusic authoring settings", "SpatialMusicDesktop");
            // The BPM is floored at 1, so an estimate of 0 or a negative one is exported as 1.
            sequence.bpm = Mathf.Max(1f, spatialMusicController.estimatedBpm);
            sequence.notes = "SpatialMusic authoring export. Profile=" + spatialMusicController.selectedRule + ", lockMainMelody=" + GetLockMainMelody() + ".";

            var outputDir = Path.Combine(Application.persistentDataPath, "SpatialMusicExports");
            // The file name carries the UTC time to the second, so two exports in the same second
            // target the same path and WriteAllText replaces the first.
            var outputPath = Path.Combine(outputDir, "spatial_music_behavior_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".json");

            // Directory and file errors are caught and shown as status text instead of propagating
            // out of the button handler.
            try
            {
                Directory.CreateDirectory(outputDir);
                File.WriteAllText(outputPath, sequence.ToJson(true));
                SetStatus("Behavior JSON saved:\n" + outputPath);
            }
            catch (Exception ex)
            {
                SetStatus("Could not save behavior JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a multi-file picker, queues each new path as a job with its own row, and starts
        /// the processor loop if it is not running.
        /// </summary>
        public void BeginImportSong()
        {
            if (isPickingSong)
            {
                return;
            }

            isPickingSong = true;

            string[] selectedPaths;
            string failures;

            try
            {
                if (!WindowsAudioFilePicker.TryPickMany(
                    out selectedPaths,
                    out failures))
                {
                    if (!string.IsNullOrEmpty(failures))
                    {
                        SetImportStatus(failures);
                    }

                    return;
                }
            }
            finally
            {
                // Reset in finally, so a cancel, an error return or an exception from the picker
                // never leaves the guard stuck on.
                isPickingSong = false;
            }

            var queuedCount = 0;
            SongImportJob firstNewJob = null;

            for (var index = 0; index < selectedPaths.Length; index++)
            {
                var path = selectedPaths[index];
                // Blank paths are skipped. HashSet.Add returns false for a path already queued or
                // repeated within this selection, so picking a.mp3 twice plus an already-queued
                // b.mp3 queues only one job.
                if (string.IsNullOrWhiteSpace(path) || !queuedSourcePaths.Add(path))
                {
                    continue;
                }

                var job = CreateImportJob(path);
                pendingImports.Enqueue(job);

                if (firstNewJob == null)
                {
                    firstNewJob = job;
                }

                queuedCount++;
            }

            if (queuedCount == 0)
            {
                SetImportStatus("The selected songs are already in the processing queue.");
                return;
            }

            // Only the first job of the first batch ever queued blocks the UI. Later batches, or a
            // batch added while a blocking job exists, run behind the open UI.
            if (!firstImportResolved && string.IsNullOrEmpty(firstBlockingJobId) && firstNewJob != null)
            {
                firstBlockingJobId = firstNewJob.jobId;
                ShowFirstSongOverlay();
            }

            SetImportStatus(queuedCount == 1
                ? "Song added to the processing queue."
                : queuedCount + " songs added to the processing queue.");
            // Started only after the jobs are in the queue, because a failed start calls
            // FailAllImports and marks them failed.
            EnsureProcessorRunning();
        }

        public void BeginSaveSpatialRecording()
        {
            // The message is also passed to beginnerExperience by SetStatus; the next line sets it
            // there once more.
            TrySaveSpatialRecordingWithPrompt(out var message);
            SetStatus(message);
            if (beginnerExperience != null) beginnerExperience.SetStatus(message);
        }

        /// <summary>
        /// Checks run in order: a recorder exists, it is recording, a save path is picked, then the
        /// save itself. Only StopAndSaveRecording ends the recording, so a cancel or a failure at
        /// an earlier step leaves recording running.
        /// </summary>
        public bool TrySaveSpatialRecordingWithPrompt(out string message)
        {
            var recorder = spatialMusicController != null ? spatialMusicController.performanceRecorder : null;
            if (recorder == null)
            {
                message = "Spatial-song recording is not available.";
                return false;
            }

            if (!recorder.IsRecording)
            {
                message = "Press Record Changes before saving a spatial song.";
                return false;
            }

            string outputPath;
            string pickerError;
            if (!WindowsSpatialMusicSavePicker.TryPick(
                WindowsSpatialMusicSavePicker.CreateSuggestedFileName(GetSelectedSongName()),
                out outputPath,
                out pickerError))
            {
                // An empty picker error is treated as a user cancel.
                message = string.IsNullOrEmpty(pickerError)
                    ? "Save canceled. Recording continues."
                    : pickerError;
                return false;
            }

            string saveError;
            if (!recorder.StopAndSaveRecording(outputPath, out saveError))
            {
                message = "Could not save the spatial song: " + saveError;
                return false;
            }

            message = "Spatial song saved as behavior data:\n" + recorder.LastSavedPath;
            return true;
        }

        private void ConfigureRecordingSaveButton()
        {
            var recorder = spatialMusicController != null ? spatialMusicController.performanceRecorder : null;
            if (recorder == null || recorder.saveButton == null)
            {
                return;
            }

            // RemoveAllListeners drops listeners added at runtime, leaving
            // BeginSaveSpatialRecording as the only code-added click handler.
            recorder.saveButton.onClick.RemoveAllListeners();
            recorder.saveButton.onClick.AddListener(BeginSaveSpatialRecording);
        }

        /// <summary>
        /// Falls back to "spatial_song" when there is no song list or the chosen entry has no
        /// display name. The index is clamped, so index 5 with 3 songs uses song 2.
        /// </summary>
        private string GetSelectedSongName()
        {
            var songs = spatialMusicController != null ? spatialMusicController.availableSongs : null;
            if (songs == null || songs.Length == 0)
            {
                return "spatial_song";
            }

            var index = Mathf.Clamp(spatialMusicController.selectedSongIndex, 0, songs.Length - 1);
            var song = songs[index];
            return song != null && !string.IsNullOrWhiteSpace(song.displayName)
                ? song.displayName
                : "spatial_song";
        }

        /// <summary>
        /// The manifest file name and the jobId come from two separate GUIDs, so the two are not
        /// linked by name.
        /// </summary>
        private SongImportJob CreateImportJob(string sourcePath)
        {
            var songsRoot = Path.Combine(Application.persistentDataPath, "SpatialMusicSongs");
            var manifestPath = Path.Combine(
                songsRoot,
                "import-result-" + Guid.NewGuid().ToString("N") + ".json");

            SpatialMusicImportQueueRowView row = null;
            // A row is created only when both the template and its parent are assigned; otherwise
            // the job has no view, and every view call below is null-conditional.
            if (importQueueRowTemplate != null && importQueueContent != null)
            {
                row = Instantiate(importQueueRowTemplate, importQueueContent);
                row.name = "Import - " + Path.GetFileNameWithoutExtension(sourcePath);
                row.gameObject.SetActive(true);
                row.SetSongName(Path.GetFileNameWithoutExtension(sourcePath));
                row.SetProgress(0f, "Queued");
            }

            if (importQueueEmptyText != null)
            {
                importQueueEmptyText.gameObject.SetActive(false);
            }

            if (importQueuePanel != null)
            {
                // Expands the panel to a fixed 260 height once any job exists; adding further jobs
                // sets the same height again.
                importQueuePanel.sizeDelta = new Vector2(importQueuePanel.sizeDelta.x, 260f);
            }

            importQueueScrollView?.SetActive(true);

            return new SongImportJob
            {
                jobId = Guid.NewGuid().ToString("N"),
                sourcePath = sourcePath,
                manifestPath = manifestPath,
                view = row
            };
        }

        /// <summary>
        /// Creates a fresh processor whenever no loop is running. If the worker fails to start,
        /// every queued job, including any just added, is failed at once.
        /// </summary>
        private void EnsureProcessorRunning()
        {
            if (processorRoutine != null)
            {
                return;
            }

            var cacheDirectory = Path.Combine(Application.persistentDataPath, "SpatialMusicSongs");
            runningProcessor = new SpatialMusicDesktopProcessor();

            string error;
            if (!runningProcessor.TryStartWorker(cacheDirectory, out error))
            {
                SetImportStatus(error);
                FailAllImports(error);
                runningProcessor.Dispose();
                runningProcessor = null;
                return;
            }

            // A new worker must report worker_ready before it receives jobs, even if an earlier
            // processor had reached that state.
            workerReady = false;
            processorRoutine = StartCoroutine(ProcessImportQueue(cacheDirectory));
        }

        /// <summary>
        /// Each frame it animates the overlay, drains every pending event, stops if the processor
        /// died, and then dispatches at most one job. Jobs therefore run strictly one after
        /// another. The loop ends when runningProcessor becomes null.
        /// </summary>
        private IEnumerator ProcessImportQueue(string cacheDirectory)
        {
            while (runningProcessor != null)
            {
                UpdateFirstSongPump();
                SpatialMusicProcessorEvent processorEvent;

                while (runningProcessor.TryTakeEvent(out processorEvent))
                {
                    HandleProcessorEvent(processorEvent);
                }

                // A worker_failed event alone does not end the loop; this check on IsRunning is
                // what tears the processor down.
                if (!runningProcessor.IsRunning)
                {
                    var failure = runningProcessor.GetFailureDetails();
                    SetImportStatus("Song processor stopped:\n" + failure);
                    FailAllImports(failure);
                    runningProcessor.Dispose();
                    runningProcessor = null;
                    processorRoutine = null;
                    yield break;
                }

                // Requires a ready worker and no active job, which includes a completed job still
                // loading into the runtime.
                if (workerReady && activeImport == null && pendingImports.Count > 0)
                {
                    activeImport = pendingImports.Dequeue();
                    activeImport.view?.SetProgress(0.01f, "Starting");

                    string enqueueError;
                    if (!runningProcessor.TryQueueJob(
                        activeImport.jobId,
                        activeImport.sourcePath,
                        cacheDirectory,
                        activeImport.manifestPath,
                        out enqueueError))
                    {
                        // FailActiveImport clears activeImport, so the next pending job can be
                        // dispatched on the following frame.
                        FailActiveImport(enqueueError);
                    }
                }

                yield return null;
            }

            processorRoutine = null;
        }

        /// <summary>
        /// Dispatches on the event's type string; unknown types are ignored. Job events are also
        /// ignored unless their jobId matches the active job, so stale events from an earlier job
        /// cannot touch the current row.
        /// </summary>
        private void HandleProcessorEvent(SpatialMusicProcessorEvent processorEvent)
        {
            switch (processorEvent.type)
            {
                case "worker_warming":
                    SetFirstSongOverlayStatus(processorEvent.message);
                    break;

                case "worker_ready":
                    workerReady = true;
                    SetFirstSongOverlayStatus(processorEvent.message);
                    break;

                case "job_warming":
                    if (!IsActiveEvent(processorEvent)) return;
                    activeImport.view?.SetProgress(processorEvent.progress, processorEvent.message);
                    SetFirstSongOverlayStatus(processorEvent.message);
                    break;

                // Fails the jobs but keeps the processor; the IsRunning check in the loop decides
                // whether it is torn down.
                case "worker_failed":
                    SetImportStatus("Song processor could not start:\n" + processorEvent.error);
                    FailAllImports(processorEvent.error);
                    break;

                case "job_progress":
                    if (!IsActiveEvent(processorEvent)) return;
                    // Real progress of 0.05 or more stops the ping-pong animation. At 0.04 the
                    // slider is set to 0.04 here, but UpdateFirstSongPump overwrites it on the
                    // next frame.
                    if (activeImport.jobId == firstBlockingJobId &&
                        processorEvent.progress >= 0.05f)
                    {
                        firstSongProgressStarted = true;
                    }
                    activeImport.view?.SetProgress(
                        processorEvent.progress,
                        processorEvent.message);
                    SetImportStatus(processorEvent.message);
                    SetFirstSongOverlayProgress(
                        activeImport,
                        processorEvent.progress,
                        processorEvent.message);
                    break;

                case "job_completed":
                    if (!IsActiveEvent(processorEvent)) return;
                    activeImport.view?.SetProgress(1f, "Loading");
                    SetImportStatus("Loading generated stems into the spatial player…");
                    // Loading runs in its own coroutine, and activeImport stays set until it
                    // finishes, so the queue loop waits for it.
                    StartCoroutine(LoadCompletedImport(
                        activeImport,
                        processorEvent.manifestPath));
                    break;

                case "job_failed":
                    if (IsActiveEvent(processorEvent))
                    {
                        FailActiveImport(processorEvent.error);
                    }
                    break;
            }
        }

        private bool IsActiveEvent(SpatialMusicProcessorEvent processorEvent)
        {
            return activeImport != null && processorEvent.jobId == activeImport.jobId;
        }

        /// <summary>
        /// Loads the manifest, adds the entry to the runtime's library and completes the job. Each
        /// failure step reports the error and marks the row failed.
        /// </summary>
        private IEnumerator LoadCompletedImport(SongImportJob completedJob, string completedManifest)
        {
            RealSongCatalogEntry loadedEntry = null;
            var loadError = string.Empty;

            yield return SpatialMusicRuntimeSongLoader.Load(
                completedManifest,
                entry => loadedEntry = entry,
                error => loadError = error);

            if (loadedEntry == null)
            {
                SetImportStatus("Song loading failed:\n" + loadError);
                CompleteFailedJob(completedJob, loadError);
                yield break;
            }

            var hadExistingSong = spatialMusicController.HasLoadedSong;
            string bindError = null;

            // The flag is true only when no song was loaded before. The status below then reads
            // either "Ready" or that current playback was left unchanged.
            if (!spatialMusicController.AddOrReplaceRuntimeSong(
                loadedEntry,
                !hadExistingSong,
                out bindError))
            {
                SetImportStatus("Processed stems could not be bound:\n" + bindError);
                CompleteFailedJob(completedJob, bindError);
                yield break;
            }

            beginnerExperience?.RefreshSongLibrary();
            ApplyAuthoringOverrides();
            completedJob.view?.SetComplete();
            SetImportStatus(hadExistingSong
                ? "Added to song library: " + loadedEntry.displayName +
                  "\nCurrent playback was left unchanged."
                : "Ready: " + loadedEntry.displayName +
                  "\nPress Play when you are ready to listen.");
            CompleteJob(completedJob);
        }

        /// <summary>
        /// Does nothing when no job is active, so a late failure after the job has ended is
        /// ignored.
        /// </summary>
        private void FailActiveImport(string error)
        {
            if (activeImport == null)
            {
                return;
            }

            SetImportStatus("Song processing failed:\n" + error);
            CompleteFailedJob(activeImport, "Failed");
        }

        /// <summary>
        /// Marks the row failed and then runs the same bookkeeping as a successful job.
        /// </summary>
        private void CompleteFailedJob(SongImportJob job, string error)
        {
            job.view?.SetFailed("Failed");
            CompleteJob(job);
        }

        /// <summary>
        /// Frees the source path for re-import, clears activeImport only if it is this job, and
        /// hides the overlay once the first blocking job has ended either way.
        /// </summary>
        private void CompleteJob(SongImportJob job)
        {
            queuedSourcePaths.Remove(job.sourcePath);
            if (activeImport == job) activeImport = null;
            if (!firstImportResolved && job.jobId == firstBlockingJobId)
            {
                firstImportResolved = true;
                HideFirstSongOverlay();
            }
        }

        /// <summary>
        /// Fails the active job and empties the queue, freeing every source path. It also marks the
        /// first import resolved, so the overlay will not return after a processor failure.
        /// </summary>
        private void FailAllImports(string error)
        {
            if (activeImport != null)
            {
                activeImport.view?.SetFailed("Failed");
                queuedSourcePaths.Remove(activeImport.sourcePath);
                activeImport = null;
            }

            while (pendingImports.Count > 0)
            {
                var job = pendingImports.Dequeue();
                job.view?.SetFailed("Failed");
                queuedSourcePaths.Remove(job.sourcePath);
            }

            if (!firstImportResolved && !string.IsNullOrEmpty(firstBlockingJobId))
            {
                firstImportResolved = true;
                HideFirstSongOverlay();
            }
        }

        /// <summary>
        /// Resetting firstSongProgressStarted lets UpdateFirstSongPump animate the slider until
        /// real progress arrives.
        /// </summary>
        private void ShowFirstSongOverlay()
        {
            if (firstSongBlockingOverlay == null) return;
            firstSongBlockingOverlay.gameObject.SetActive(true);
            firstSongBlockingOverlay.alpha = 1f;
            firstSongBlockingOverlay.interactable = true;
            firstSongBlockingOverlay.blocksRaycasts = true;
            firstSongProgressStarted = false;
            SetFirstSongOverlayStatus("Preparing the local separation engine for your first song… This might take several minutes.");
        }

        /// <summary>
        /// Alpha is left unchanged because the object is deactivated.
        /// </summary>
        private void HideFirstSongOverlay()
        {
            if (firstSongBlockingOverlay != null)
            {
                firstSongBlockingOverlay.interactable = false;
                firstSongBlockingOverlay.blocksRaycasts = false;
                firstSongBlockingOverlay.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// While the overlay is shown and no real progress has arrived, t moves from 0 to 1 over
        /// about 2.2 seconds and back again. SmoothStep eases it into 0.08 to 0.76; at 1 second t
        /// is 0.45, which gives a value of about 0.37. Unscaled time keeps the animation moving
        /// when the time scale is 0.
        /// </summary>
        private void UpdateFirstSongPump()
        {
            if (firstSongBlockingOverlay == null ||
                !firstSongBlockingOverlay.gameObject.activeSelf ||
                firstSongProgressStarted) return;
            var t = Mathf.PingPong(Time.unscaledTime * 0.45f, 1f);
            var progress = Mathf.SmoothStep(0.08f, 0.76f, t);
            if (firstSongWarmupProgress != null)
            {
                firstSongWarmupProgress.SetValueWithoutNotify(progress);
            }
        }

        private void SetFirstSongOverlayProgress(
            SongImportJob job,
            float progress,
            string message)
        {
            // Only the blocking job's progress moves the overlay slider, and only while the
            // overlay is visible.
            if (job.jobId != firstBlockingJobId ||
                firstSongBlockingOverlay == null ||
                !firstSongBlockingOverlay.gameObject.activeSelf)
            {
                return;
            }

            if (firstSongWarmupProgress != null)
            {
                firstSongWarmupProgress.SetValueWithoutNotify(Mathf.Clamp01(progress));
            }

            SetFirstSongOverlayStatus(message);
        }

        private void SetFirstSongOverlayStatus(string message)
        {
            // Blank messages are ignored, so the overlay keeps its last meaningful text.
            if (firstSongWarmupStatusText != null &&
                !string.IsNullOrWhiteSpace(message))
            {
                SpatialMusicDesktopLocalization.SetCurrentText(firstSongWarmupStatusText, message);
            }
        }

        private void ConfigureControls()
        {
            if (presetDropdown != null)
            {
                // Options are rebuilt from PresetNames so each dropdown index equals its preset
                // index.
                presetDropdown.ClearOptions();
                presetDropdown.AddOptions(new List<string>(PresetNames));
            }

            if (globalIntensitySlider != null)
            {
                globalIntensitySlider.minValue = 0f;
                globalIntensitySlider.maxValue = 2f;
            }
        }

        private void RegisterListeners()
        {
            if (listenersRegistered) return;

            if (presetDropdown != null) presetDropdown.onValueChanged.AddListener(ApplyPreset);
            if (globalIntensitySlider != null) globalIntensitySlider.onValueChanged.AddListener(ApplyGlobalIntensity);
            if (conservativeModeToggle != null) conservativeModeToggle.onValueChanged.AddListener(ApplyConservativeMode);
            if (lockMainMelodyToggle != null) lockMainMelodyToggle.onValueChanged.AddListener(ApplyLockMainMelody);
            if (playButton != null) playButton.onClick.AddListener(TogglePlay);
            if (resetButton != null) resetButton.onClick.AddListener(ResetAuthoring);
            if (exportBehaviorJsonButton != null) exportBehaviorJsonButton.onClick.AddListener(ExportBehaviorJsonPlaceholder);

            listenersRegistered = true;
        }

        private void UnregisterListeners()
        {
            if (!listenersRegistered) return;

            if (presetDropdown != null) presetDropdown.onValueChanged.RemoveListener(ApplyPreset);
            if (globalIntensitySlider != null) globalIntensitySlider.onValueChanged.RemoveListener(ApplyGlobalIntensity);
            if (conservativeModeToggle != null) conservativeModeToggle.onValueChanged.RemoveListener(ApplyConservativeMode);
            if (lockMainMelodyToggle != null) lockMainMelodyToggle.onValueChanged.RemoveListener(ApplyLockMainMelody);
            if (playButton != null) playButton.onClick.RemoveListener(TogglePlay);
            if (resetButton != null) resetButton.onClick.RemoveListener(ResetAuthoring);
            if (exportBehaviorJsonButton != null) exportBehaviorJsonButton.onClick.RemoveListener(ExportBehaviorJsonPlaceholder);

            listenersRegistered = false;
        }

        /// <summary>
        /// Intensity, conservative mode and lock main melody come from a fixed table per profile.
        /// Main-melody lock stays on for every preset except Immersive. Any index that matches no
        /// named case gets the Comfortable values.
        /// </summary>
        private void SetPresetDefaults(int presetIndex)
        {
            // These set existing authoring controls only.
            float intensity;
            bool conservative;
            bool lockMainMelody = true;

            switch ((RealSongRuleProfile)presetIndex)
            {
                case RealSongRuleProfile.VocalFocus:
                    intensity = 0.8f;
                    conservative = true;
                    break;
                case RealSongRuleProfile.BeatDriven:
                    intensity = 1.1f;
                    conservative = false;
                    break;
                case RealSongRuleProfile.Immersive:
                    intensity = 1.2f;
                    conservative = false;
                    lockMainMelody = false;
                    break;
                default: // Comfortable
                    intensity = 0.65f;
                    conservative = true;
                    break;
            }

            // Values are set without notification, so the change handlers do not fire once per
            // control during a preset change.
            if (globalIntensitySlider != null) globalIntensitySlider.SetValueWithoutNotify(intensity);
            if (conservativeModeToggle != null) conservativeModeToggle.SetIsOnWithoutNotify(conservative);
            if (lockMainMelodyToggle != null) lockMainMelodyToggle.SetIsOnWithoutNotify(lockMainMelody);
            UpdateValueLabels();
        }

        /// <summary>
        /// When the beginner experience is in simple mode it applies its own shape instead;
        /// otherwise only the lock-melody flag is sent to the runtime.
        /// </summary>
        private void ApplyAuthoringOverrides()
        {
            if (spatialMusicController == null)
            {
                return;
            }

            if (beginnerExperience != null && beginnerExperience.IsSimpleExperienceActive)
            {
                beginnerExperience.ApplyCurrentShape();
                return;
            }

            spatialMusicController.SetAuthoringDetailOverrides(GetLockMainMelody());
        }

        private void UpdateValueLabels()
        {
            if (globalIntensityValueText != null) globalIntensityValueText.text = GetGlobalIntensity().ToString("0.00");
        }

        /// <summary>
        /// A missing slider reads as 0.65, the Comfortable intensity, and a missing toggle reads as
        /// on.
        /// </summary>
        private float GetGlobalIntensity() => globalIntensitySlider != null ? globalIntensitySlider.value : 0.65f;
        private bool GetConservativeMode() => conservativeModeToggle == null || conservativeModeToggle.isOn;
        private bool GetLockMainMelody() => lockMainMelodyToggle == null || lockMainMelodyToggle.isOn;

        private string GetSelectedPresetName()
        {
            // The dropdown value is clamped the same way as in ApplyPreset, so an out-of-range
            // value still names a preset.
            var presetIndex = presetDropdown != null ? presetDropdown.value : 0;
            return PresetNames[Mathf.Clamp(presetIndex, 0, PresetNames.Length - 1)];
        }

        /// <summary>
        /// Sends the text to the status label through the localization helper and to the beginner
        /// experience; either target may be missing.
        /// </summary>
        private void SetStatus(string message)
        {
            if (statusText != null)
            {
                SpatialMusicDesktopLocalization.SetCurrentText(statusText, message);
            }

            if (beginnerExperience != null)
            {
                beginnerExperience.SetStatus(message);
            }
        }

        /// <summary>
        /// Import messages also go to the import button, which shows its own status.
        /// </summary>
        private void SetImportStatus(string message)
        {
            SetStatus(message);

            if (songImportButton != null)
            {
                songImportButton.SetStatus(message);
            }
        }
    }
}
