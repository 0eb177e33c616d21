/*
 * Starts the separation worker named in the settings file and talks to it over pipes. TryQueueJob
 * writes one JSON job per line to its standard input. One background thread parses each
 * standard-output line into an event on a concurrent queue, and a second keeps the last
 * standard-error lines. The main thread polls TryTakeEvent and can ask GetFailureDetails for the
 * exit code and kept lines. TryStartWorker must succeed before jobs are queued, and Dispose ends
 * the worker and clears the process so IsRunning reads false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>
    /// Runs the local htdemucs separation worker as a child process. Jobs go to its standard input as JSON lines;
    /// its JSON-line events are read on a background thread and drained on the main thread.
    /// The worker's command is a setting: SpatialMusicWorker.json in the streaming assets.
    /// </summary>
    public sealed class SpatialMusicDesktopProcessor : IDisposable
    {
        public const string SettingsFileName = "SpatialMusicWorker.json";
        private const int ErrorLinesKept = 20;

        [Serializable]
        private sealed class WorkerSettings
        {
            public string command = string.Empty;
            public string arguments = string.Empty;
        }

        [Serializable]
        private sealed class WorkerJob
        {
            public string type = "job";
            public string jobId;
            public string sourcePath;
            public string cacheDirectory;
            public string manifestPath;
        }

        /// <summary>
        /// Filled by the standard-output thread and emptied by TryTakeEvent on the main thread,
        /// hence the concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<SpatialMusicProcessorEvent> events = new ConcurrentQueue<SpatialMusicProcessorEvent>();
        /// <summary>
        /// Written by both reader threads and read by GetFailureDetails, so every access locks on
        /// the queue itself.
        /// </summary>
        private readonly Queue<string> errorLines = new Queue<string>();
        private Process process;
        private StreamWriter input;
        private Thread outputReader;
        private Thread errorReader;

        // An exited worker still runs until its last lines are read and taken.
        public bool IsRunning => process != null && (!process.HasExited || outputReader.IsAlive || errorReader.IsAlive || !events.IsEmpty);

        /// <summary>
        /// Returns false with a message when the settings file can't be read or parsed, names no
        /// command, or the process can't start; in those cases no reader threads start.
        /// </summary>
        public bool TryStartWorker(string cacheDirectory, out string error)
        {
            string settingsPath = Path.Combine(Application.streamingAssetsPath, SettingsFileName);
            WorkerSettings settings;
            try
            {
                // JsonUtility reports malformed JSON as an ArgumentException, and a missing file
                // surfaces as an IOException; both are caught below.
                settings = JsonUtility.FromJson<WorkerSettings>(File.ReadAllText(settingsPath));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                error = "The song processor is not configured (" + settingsPath + "): " + exception.Message;
                return false;
            }

            if (settings == null || string.IsNullOrWhiteSpace(settings.command))
            {
                error = "The song processor settings name no worker command: " + settingsPath;
                return false;
            }

            // A command of "worker/run.exe" runs the copy inside the streaming assets when that
            // file exists; a bare name with no such file is handed to the process start unchanged.
            string command = Path.Combine(Application.streamingAssetsPath, settings.command);
            var startInfo = new ProcessStartInfo(File.Exists(command) ? command : settings.command, settings.arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Directory.CreateDirectory(cacheDirectory).FullName
            };

            try
            {
                process = Process.Start(startInfo);
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception || exception is InvalidOperationException)
            {
                error = "The song processor could not be started: " + exception.Message;
                return false;
            }

            // Wraps the raw stream in a UTF-8 writer without a byte order mark, so the first job
            // line starts directly with its JSON.
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
            outputReader = StartReader(process.StandardOutput, ReadEvent);
            errorReader = StartReader(process.StandardError, KeepErrorLine);
            error = string.Empty;
            return true;
        }

        public bool TryTakeEvent(out SpatialMusicProcessorEvent processorEvent) => events.TryDequeue(out processorEvent);

        public bool TryQueueJob(string jobId, string sourcePath, string cacheDirectory, string manifestPath, out string error)
        {
            // IsRunning stays true while an exited worker's last lines drain, so the write below
            // can still fail; that IOException is caught.
            if (!IsRunning)
            {
                error = "The song processor is not running.";
                return false;
            }

            try
            {
                var job = new WorkerJob { jobId = jobId, sourcePath = sourcePath, cacheDirectory = cacheDirectory, manifestPath = manifestPath };
                input.WriteLine(JsonUtility.ToJson(job));
                // Flushed per job so the worker sees the line at once rather than when the buffer
                // fills.
                input.Flush();
                error = string.Empty;
                return true;
            }
            catch (IOException exception)
            {
                error = "The song processor did not accept the job: " + exception.Message;
                return false;
            }
        }

        public string GetFailureDetails()
        {
            // A worker that exited with code 1 after three stderr lines yields "Exit code 1."
            // followed by those lines, oldest first, one per line.
            string exit = process != null && process.HasExited ? "Exit code " + process.ExitCode + "." : "The worker is still running.";
            lock (errorLines)
            {
                return errorLines.Count == 0 ? exit : exit + "\n" + string.Join("\n", errorLines);
            }
        }

        public void Dispose()
        {
            if (process == null)
            {
                return;
            }

            try
            {
                if (!process.HasExited)
                {
                    // Closing standard input ends the worker's job stream; it then gets two
                    // seconds to exit before being killed.
                    input.Close();
                    if (!process.WaitForExit(2000))
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidOperationException)
            {
            }

            // Each reader gets up to two seconds to reach the end of its stream, so late lines can
            // still land in the queues.
            outputReader?.Join(2000);
            errorReader?.Join(2000);
            process.Dispose();
            process = null;
        }

        private static Thread StartReader(StreamReader reader, Action<string> handle)
        {
            // Background thread so it never keeps the application alive; the loop stops when
            // ReadLine returns null at the end of the stream.
            var thread = new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    handle(line);
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private void ReadEvent(string line)
        {
            try
            {
                // Runs on the output thread. A JSON line with an empty or missing type is dropped,
                // and a line that is not JSON at all is kept as an error line instead.
                SpatialMusicProcessorEvent processorEvent = JsonUtility.FromJson<SpatialMusicProcessorEvent>(line);
                if (processorEvent != null && !string.IsNullOrEmpty(processorEvent.type))
                {
                    events.Enqueue(processorEvent);
                }
            }
            catch (ArgumentException)
            {
                KeepErrorLine(line);
            }
        }

        private void KeepErrorLine(string line)
        {
            lock (errorLines)
            {
                errorLines.Enqueue(line);
                while (errorLines.Count > ErrorLinesKept)
                {
                    errorLines.Dequeue();
                }
            }
        }
    }
}
