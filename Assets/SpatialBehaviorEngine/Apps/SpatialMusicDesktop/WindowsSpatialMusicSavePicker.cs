/*
 * Shows a Save dialog for a .json spatial song and builds a file-name suggestion from a song name.
 */
using System.IO;
using System.Text;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>Save dialog for a recorded spatial song (.json).</summary>
    public static class WindowsSpatialMusicSavePicker
    {
        private const string Filter = "Spatial song (*.json)\0*.json\0";

        public static bool TryPick(string suggestedFileName, out string path, out string error)
        {
            const int flags = WindowsCommonDialogs.OFN_EXPLORER | WindowsCommonDialogs.OFN_OVERWRITEPROMPT |
                WindowsCommonDialogs.OFN_PATHMUSTEXIST | WindowsCommonDialogs.OFN_NOCHANGEDIR;
            // The dialog asks before replacing a file and appends "json" when the typed name has
            // no extension; parts[0] is the full chosen path.
            bool chosen = WindowsCommonDialogs.TryShow(true, "Save spatial song", Filter, "json", suggestedFileName, flags, out string[] parts, out error);
            path = chosen ? parts[0] : string.Empty;
            return chosen;
        }

        public static string CreateSuggestedFileName(string songName)
        {
            var name = new StringBuilder();
            // Trims the name and turns each invalid file-name character into '_', so " Rain/Sun "
            // gives "Rain_Sun - spatial song.json".
            foreach (char character in songName.Trim())
            {
                name.Append(System.Array.IndexOf(Path.GetInvalidFileNameChars(), character) >= 0 ? '_' : character);
            }

            return name + " - spatial song.json";
        }
    }
}
