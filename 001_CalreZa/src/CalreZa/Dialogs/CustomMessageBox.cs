using System.Windows;
using CalreZa.Models;

namespace CalreZa.Dialogs
{
    /// <summary>
    /// A custom, modern message box.
    /// Includes a C# 'Show' method to mimic the standard MessageBox.
    /// </summary>
    public static class CustomMessageBox
    {
        /// <summary>
        /// Shows the custom message box and returns the user's choice.
        /// This mimics the standard MessageBox.Show() behavior.
        /// </summary>
        public static AppDialogResult Show(
            string message,
            string title = "訊息",
            bool withCancel = false,
            Window? owner = null)
        {
            var window = new MessageWindow(message, title, withCancel);
            // With no usable owner, the box centres on the screen instead of on a parent.
            if (!TryAssignOwner(window, owner))
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Placement is restored only when a parent exists to copy from.
            if (window.Owner != null)
                window.RestoreWindowPlacementFromParent();
            window.ShowDialog();
            // Result stays Cancel unless OK was clicked.
            return window.Result;
        }

        private static bool TryAssignOwner(Window window, Window? owner)
        {
            var activeOwner = owner ?? Application.Current?.MainWindow;

            // A window that isn't loaded can't be an owner, and WPF throws if a window owns
            // itself. Either case falls back to having no owner.
            if (activeOwner is null || ReferenceEquals(activeOwner, window) || !activeOwner.IsLoaded)
            {
                return false;
            }

            window.Owner = activeOwner;
            return true;
        }
    }
}
