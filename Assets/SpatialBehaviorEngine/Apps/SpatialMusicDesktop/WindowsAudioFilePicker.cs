/*
 * Shows a multi-select Open dialog for MP3, Ogg and WAV files and turns the dialog's returned
 * parts into full paths.
 */
using System.IO;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>Multi-select Open dialog for the songs to import (MP3, Ogg and WAV).</summary>
    public static class WindowsAudioFilePicker
    {
        /// <summary>
        /// Pairs of description and pattern, each NUL-terminated, in the form the common dialog
        /// filter expects.
        /// </summary>
        private const string Filter = "Audio files (*.mp3;*.ogg;*.wav)\0*.mp3;*.ogg;*.wav\0";

        public static bool TryPickMany(out string[] paths, out string failures)
        {
            const int flags = WindowsCommonDialogs.OFN_EXPLORER | WindowsCommonDialogs.OFN_ALLOWMULTISELECT |
                WindowsCommonDialogs.OFN_FILEMUSTEXIST | WindowsCommonDialogs.OFN_PATHMUSTEXIST | WindowsCommonDialogs.OFN_NOCHANGEDIR;
            if (!WindowsCommonDialogs.TryShow(false, "Import songs", Filter, null, null, flags, out string[] parts, out failures))
            {
                paths = new string[0];
                return false;
            }

            if (parts.Length == 1)
            {
                paths = parts;
                return true;
            }

            // A multiple selection returns the folder first, then bare names: ["Music", "a.mp3",
            // "b.wav"] becomes two paths, Music joined with a.mp3 and with b.wav.
            paths = new string[parts.Length - 1];
            for (int index = 1; index < parts.Length; index++)
            {
                paths[index - 1] = Path.Combine(parts[0], parts[index]);
            }

            return true;
        }
    }
}
