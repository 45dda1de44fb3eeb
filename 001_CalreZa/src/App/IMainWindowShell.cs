using System.Windows;

namespace App
{
    /// <summary>
    /// The main window as the pipe listener sees it.
    /// </summary>
    internal interface IMainWindowShell
    {
        Window HostWindow { get; }

        void ActivateWindow();
    }
}
