/*
 * Wraps the comdlg32 Open and Save dialogs. TryShow fills an OPENFILENAMEW-shaped struct around
 * one unmanaged UTF-16 buffer and calls the chosen dialog. It then splits the buffer's
 * NUL-separated text into parts, while the picker classes supply titles, filters and flags.
 */
using System;
using System.Runtime.InteropServices;

namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>The Windows common Open and Save dialogs (comdlg32) shared by the desktop pickers.</summary>
    internal static class WindowsCommonDialogs
    {
        /// <summary>
        /// Win32 OFN flag bits, combined with | by the pickers and passed unchanged in Flags.
        /// </summary>
        public const int OFN_OVERWRITEPROMPT = 0x00000002;
        public const int OFN_NOCHANGEDIR = 0x00000008;
        public const int OFN_ALLOWMULTISELECT = 0x00000200;
        public const int OFN_PATHMUSTEXIST = 0x00000800;
        public const int OFN_FILEMUSTEXIST = 0x00001000;
        public const int OFN_EXPLORER = 0x00080000;
        /// <summary>
        /// Buffer size in UTF-16 characters; the unmanaged allocation is twice this in bytes.
        /// </summary>
        private const int BufferCharacters = 32768;

        /// <summary>
        /// Marshalled field by field in declaration order, so order and types must stay in step
        /// with the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32", CharSet = CharSet.Unicode)]
        private static extern bool GetOpenFileNameW(ref OpenFileName openFileName);

        [DllImport("comdlg32", CharSet = CharSet.Unicode)]
        private static extern bool GetSaveFileNameW(ref OpenFileName openFileName);

        [DllImport("comdlg32")]
        private static extern int CommDlgExtendedError();

        /// <summary>
        /// Shows the dialog; the selection comes back as the buffer's NUL-separated parts (one full path, or a
        /// folder and file names for a multiple selection). A cancel returns false with an empty error.
        /// </summary>
        public static bool TryShow(bool save, string title, string filter, string defaultExtension, string fileName, int flags, out string[] parts, out string error)
        {
            parts = new string[0];
            IntPtr buffer = Marshal.AllocHGlobal(BufferCharacters * 2);
            try
            {
                // The new array is all NUL, and at most BufferCharacters - 1 characters of the
                // suggested name are copied, so the buffer always ends in a terminator.
                char[] initial = new char[BufferCharacters];
                (fileName ?? string.Empty).CopyTo(0, initial, 0, Math.Min((fileName ?? string.Empty).Length, BufferCharacters - 1));
                // The whole array is copied so the rest of the unmanaged buffer is zeroed, which
                // the double-NUL search below relies on.
                Marshal.Copy(initial, 0, buffer, BufferCharacters);
                var dialog = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf<OpenFileName>(),
                    lpstrFilter = filter,
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = BufferCharacters,
                    lpstrTitle = title,
                    lpstrDefExt = defaultExtension,
                    Flags = flags
                };

                bool chosen = save ? GetSaveFileNameW(ref dialog) : GetOpenFileNameW(ref dialog);
                if (!chosen)
                {
                    // An extended error of 0 means the user cancelled and gives an empty error;
                    // any other code is shown in hex, so 255 reads 0x00FF.
                    int code = CommDlgExtendedError();
                    error = code == 0 ? string.Empty : "The file dialog failed (error 0x" + code.ToString("X4") + ").";
                    return false;
                }

                char[] result = new char[BufferCharacters];
                Marshal.Copy(buffer, result, 0, BufferCharacters);
                string text = new string(result);
                // "Music NUL a.mp3 NUL b.wav NUL NUL" ends at the first double NUL and splits into
                // three parts; without a double NUL, trailing NULs are trimmed instead.
                int end = text.IndexOf("\0\0", StringComparison.Ordinal);
                parts = (end >= 0 ? text.Substring(0, end) : text.TrimEnd('\0')).Split('\0');
                error = string.Empty;
                return true;
            }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException)
            {
                // Raised when comdlg32 or its entry points can't be loaded.
                error = "The Windows file dialog is not available: " + exception.Message;
                return false;
            }
            finally
            {
                // Freed on every path, including a cancel and the caught exceptions.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
