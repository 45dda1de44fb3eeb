using System.Diagnostics;
using System.Text;
using System.Windows;
using App;

namespace CalreZa
{
    /// <summary>
    /// The start: logging, code pages, one instance (a second one hands its arguments over the
    /// pipe and exits), then the main window.
    /// </summary>
    public partial class CalreZaApp : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            Logger.InitializeSession(e.Args);
            // Saved version overrides of the settings page; nothing else reads them back.
            VersionCatalog.Reload();
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using Process current = Process.GetCurrentProcess();
            if (Process.GetProcessesByName(current.ProcessName).Any(p => p.Id != current.Id))
            {
                // The running instance's pipe listener takes a removal request or web-start
                // arguments; the message is the command line, quoted where needed.
                PipeMessenger.SendMessage(string.Join(" ", e.Args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
                Shutdown();
                return;
            }

            MainWindow = new MainWindow(e.Args);
            MainWindow.Show();
        }
    }
}
