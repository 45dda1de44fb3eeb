/*
 * Adds increments to a startup progress bar from any thread, capping the bar at 100.
 */
using System.Windows.Controls;

namespace CalreZa.UC;

public partial class UCInitProcess : UserControl
{
    public UCInitProcess()
    {
        InitializeComponent();
    }

    public void AddProgress(int value)
    {
        // Off the UI thread, the same update runs synchronously through the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() =>
            {
                if (progressBar.Value + value >= 100.0d) progressBar.Value = 100.0d;
                else progressBar.Value += value;
            });
            return;
        }

        if (progressBar.Value + value >= 100.0d) progressBar.Value = 100.0d;
        else progressBar.Value += value;
    }
}
