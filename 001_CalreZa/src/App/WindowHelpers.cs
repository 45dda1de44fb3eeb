using System.Windows;

namespace App
{
    /// <summary>
    /// Keeps dialogs on the visible screen and brings them forward.
    /// </summary>
    internal static class WindowPositioner
    {
        /// <summary>
        /// Moves the window back inside the virtual screen when any edge lies outside it.
        /// </summary>
        public static void EnsureOnScreen(Window window)
        {
            double width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
            double height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
            double left = SystemParameters.VirtualScreenLeft;
            double top = SystemParameters.VirtualScreenTop;
            double right = left + SystemParameters.VirtualScreenWidth;
            double bottom = top + SystemParameters.VirtualScreenHeight;
            if (double.IsNaN(window.Left) || double.IsNaN(window.Top))
                return;
            window.Left = Math.Max(left, Math.Min(window.Left, right - width));
            window.Top = Math.Max(top, Math.Min(window.Top, bottom - height));
        }

        public static void Activate(Window window)
        {
            EnsureOnScreen(window);
            window.Activate();
        }
    }
}

namespace CalreZa
{
    /// <summary>
    /// Placement of dialogs relative to their owner.
    /// </summary>
    internal static class WindowPlacementExtensions
    {
        public static void CenterOwner(this Window window)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Centres the dialog on its owner, or on the screen when it has none.
        /// </summary>
        public static void RestoreWindowPlacementFromParent(this Window window)
        {
            window.WindowStartupLocation = window.Owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
        }
    }
}
