using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace App
{
    /// <summary>
    /// The folder pickers of the settings pages and the executable picker of the path selection.
    /// </summary>
    internal static class FileDialogs
    {
        /// <summary>
        /// The chosen folder, or null when the dialog is cancelled.
        /// </summary>
        public static string? BrowseForFolder(Window? owner, string title)
        {
            var dialog = new OpenFolderDialog { Title = title };
            return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
        }

        public static string? ShowFolderPickerDialog(Window? owner, string title) => BrowseForFolder(owner, title);

        /// <summary>
        /// Lets the user pick the game executable, starting in path when it is a folder; returns
        /// its full path, or an empty string when cancelled.
        /// </summary>
        public static string SelectExecutable(Window? owner, string path, string title)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = "*.exe|*.exe",
                CheckFileExists = true,
                InitialDirectory = Directory.Exists(path) ? path : string.Empty
            };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : string.Empty;
        }
    }
}
