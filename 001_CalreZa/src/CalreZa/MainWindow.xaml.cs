/*
 * Main window of a WPF app with its own title bar and a startup loading sequence. Before Windows
 * 11 the window is transparent with a rounded, clipped border; on Windows 11 or newer, corners and
 * caption colour go to WindowChrome once the native handle exists. The constructor stores the
 * first startup argument and the initial geometry in AppState, then starts a background
 * pipe-listener thread that is handed this window as its IMainWindowShell. On Loaded,
 * LoadDataAsync runs these steps in order: service restart, optional self-update, product fetch
 * and repair, progress reporting, panel swap, and an optional web start. Size, state, location and
 * DPI events keep the saved geometry, border clip and icon current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DORROLIX.Shared.Update;
using CalreZa.Models;
using CalreZa.UC;
using CalreZa.Dialogs;
using App;
using Core;
using Localization;

namespace CalreZa
{
    public partial class MainWindow : Window, IMainWindowShell
    {
        /// <summary>
        /// Absolute URI shared by every icon load below, including the unsized retry after a sized
        /// load fails.
        /// </summary>
        private static readonly Uri AppIconUri = new(StringTable.LocalizedText378(), UriKind.Absolute);

        public MainWindow(string[] args)
        {
            // Set before InitializeComponent because WPF rejects changes to AllowsTransparency
            // once the window has been shown; only pre-Windows 11 systems get a transparent
            // window.
            AllowsTransparency = !WindowsVersion.IsWindows11OrNewer();

            InitializeComponent();

            if (WindowsVersion.IsWindows11OrNewer())
            {
                Background = (Brush)FindResource(StringTable.LocalizedText327());
            }
            else
            {
                // A transparent background is what lets the 10-unit corner radius show as real
                // rounded corners instead of square ones.
                Background = Brushes.Transparent;
                WindowBorder.CornerRadius = new CornerRadius(10);
            }

            // A failure in icon loading, argument capture or starting the listener is only logged,
            // and the event hooks below are still attached.
            try
            {
                Logger.Log(StringTable.LocalizedText370(), false);

                LoadWindowIcon();

                // Only the first argument is kept; with none, a string-table value is stored
                // instead. LoadDataAsync later tests this value for a '|' to decide whether to run
                // the web start.
                AppState.StartupArguments = args.Length > 0 ? args[0] : StringTable.LocalizedText79();
                // Captures the initial size and position truncated to int; OnLocationChanged and
                // MainWindow_SizeChanged keep these fields current afterwards.
                AppState.WindowSettings = new FormBaseSetting((int)Width, (int)Height)
                {
                    XLocation = (int)Left,
                    YLocation = (int)Top
                };

                Logger.Log(StringTable.LocalizedText371(), false);

                // A background thread does not keep the process alive after Shutdown. The window
                // is passed as the thread's start parameter, and ExitButton stops the listener
                // explicitly.
                var pipeListenerThread = new Thread(PipeMessenger.ListenForMessages)
                {
                    IsBackground = true
                };
                pipeListenerThread.Start(this);
            }
            catch (Exception exception)
            {
                Logger.Log(StringTable.LocalizedText372() + exception.Message, false);
            }

            SourceInitialized += OnSourceInitialized;
            LocationChanged += OnLocationChanged;
            SizeChanged += MainWindow_SizeChanged;
            StateChanged += OnStateChanged;
            DpiChanged += MainWindow_DpiChanged;
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Only runs before Windows 11. A maximized window gets square corners so it fills the
        /// screen edge to edge, and restoring brings back the 10-unit radius; the clip is then
        /// rebuilt from the new radius.
        /// </summary>
        private void RefreshBorderAppearance()
        {
            if (WindowsVersion.IsWindows11OrNewer())
            {
                return;
            }

            if (WindowState == WindowState.Maximized)
            {
                WindowBorder.CornerRadius = new CornerRadius(0);
            }
            else
            {
                WindowBorder.CornerRadius = new CornerRadius(10);
            }

            ApplyRoundedBorderClip();
        }

        /// <summary>
        /// The clip radius is read from the top-left corner only. A radius of 0 or a maximized
        /// window removes the clip entirely rather than clipping with zero radius.
        /// </summary>
        private void ApplyRoundedBorderClip()
        {
            if (WindowsVersion.IsWindows11OrNewer() || WindowBorder == null)
            {
                return;
            }

            double radius = WindowBorder.CornerRadius.TopLeft;
            if (radius <= 0 || WindowState == WindowState.Maximized)
            {
                WindowBorder.Clip = null;
                return;
            }

            ElementClipper.ApplyClip(WindowBorder, radius);
        }

        private void UpdateTitleBarButtons()
        {
            if (WindowStateText == null)
            {
                return;
            }

            // Switches the maximize/restore caption between two string-table entries according to
            // the current state; it runs on Loaded and on every state change.
            WindowStateText.Text = WindowState == WindowState.Maximized
                ? StringTable.LocalizedText374()
                : StringTable.LocalizedText373();
        }

        private void LoadWindowIcon()
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                // Converts the icon's width in device-independent units to device pixels; for
                // example, width 16 at 150% scaling rounds to 24. The result is clamped to at
                // least 1 for a zero-width icon.
                int pixelSize = (int)Math.Round(AppIcon.Width * dpi.DpiScaleX);
                if (pixelSize < 1)
                {
                    pixelSize = 1;
                }

                AppIcon.Source = IconProvider.Load(AppIconUri, pixelSize);
            }
            catch (Exception exception)
            {
                // Falls back in two stages: first an unsized load of the same URI, then a
                // generated fallback icon if that throws too.
                Logger.Log(StringTable.LocalizedText375() + exception.Message, false);

                try
                {
                    AppIcon.Source = IconProvider.Load(AppIconUri, null);
                }
                catch
                {
                    AppIcon.Source = IconProvider.Load(FallbackIcons.Create());
                }
            }
        }

        public Window HostWindow => this;

        public void BeginInvoke(Action action)
        {
            Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Dispatcher.InvokeAsync on a Func&lt;Task&gt; yields a task of a task; Unwrap makes the
        /// returned task finish when the async action finishes, not when it merely starts.
        /// </summary>
        public Task InvokeAsync(Func<Task> action)
        {
            return Dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        public void ActivateWindow()
        {
            // Dispatcher.Invoke lets the pipe thread call this method. Minimizing and then setting
            // Normal forces the window forward even from a minimized state, and it also leaves a
            // maximized window restored to Normal.
            Dispatcher.Invoke(() =>
            {
                WindowState = WindowState.Minimized;
                WindowState = WindowState.Normal;
                Activate();
            });
        }

        public void BringToFront()
        {
            ActivateWindow();
        }

        private void MainBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click toggles maximize and is marked handled so DragMove is not called.
            // DragMove itself runs only while the left button is down, because WPF throws
            // otherwise.
            if (e.ClickCount == 2 && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                e.Handled = true;
                MaximizeRestoreButton_MouseLeftButtonDown(sender, e);
                return;
            }

            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinWindowTextBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            WindowState = WindowState.Minimized;
        }

        private void MaximizeRestoreButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void ExitButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The pipe listener is stopped before Shutdown so it is not left waiting for messages.
            PipeMessenger.StopListening();
            Application.Current.Shutdown();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyRoundedBorderClip();
            LoadWindowIcon();
            UpdateTitleBarButtons();
            LogToWindow(StringTable.LocalizedText376());
            // Fire-and-forget; LoadDataAsync catches and reports its own exceptions.
            _ = LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // The service restart runs off the UI thread. Every later await resumes on the UI
                // thread, which the progress panel and panel swap depend on.
                await Task.Run(WebStartLauncher.RestartService);

                ArpRegistryGateway.HealUninstallStrings();

                UpdateProgress(10);

                var parameters = WebStartLauncher.CreateWebStartParams();
                // A true result means the updater was launched and shutdown requested, so loading
                // stops here.
                if (await CheckForApplicationUpdateAsync(parameters))
                {
                    return;
                }

                var productFetcher = new DownloadService(parameters.Region);
                var (productList, message) = await Task.Run(() => productFetcher.GetProductList());

                // A null list is only logged at this point; cleanup and repair still run, and the
                // empty check below then ends loading with a message box.
                if (productList == null)
                {
                    LogToWindow(StringTable.LocalizedText595() + message);
                }

                AppState.ProductCatalog = productList;

                WebStartLauncher.ClearScatterClientStates();
                ScatterStateCleaner.ClearStaleScatterStates();

                await Task.Run(ProductRepairer.RepairInstalledProducts).ConfigureAwait(true);
                UpdateProgress(15);

                LogToWindow(StringTable.LocalizedText596());
                UpdateProgress(25);

                if (productList == null || productList.Products == null || productList.Products.Count == 0)
                {
                    LogToWindow(StringTable.LocalizedText597());

                    await Dispatcher.InvokeAsync(() =>
                        CustomMessageBox.Show(StringTable.LocalizedText379(), StringTable.LocalizedText163(),
                            false, this));

                    return;
                }

                var productDataList = new List<ProductData>();
                int totalProducts = productList.Products.Count;
                // Progress already totals 50 (10, 15 and 25), and the remaining 50 is split across
                // products. For example, with 3 products each adds 16 and the remainder of 2 is
                // added at the end, reaching 100. Math.Max guards the division even though an
                // empty list has already returned.
                int progressPerProduct = 50 / Math.Max(totalProducts, 1);
                int remainingProgress = 50 % Math.Max(totalProducts, 1);

                foreach (var product in productList.Products)
                {
                    // Products are fetched one at a time, so the entries keep the catalog's order.
                    var productData = await productFetcher.GetProductDataAsync(product).ConfigureAwait(true);
                    productDataList.Add(productData);
                    UpdateProgress(progressPerProduct);
                }

                LogToWindow(StringTable.LocalizedText598());
                UpdateProgress(remainingProgress);

                await Task.Delay(1000);

                AppState.ProductEntries = productDataList;
                Logger.LogProducts(productDataList);

                LogToWindow(StringTable.LocalizedText599());

                MainFormPanel.Visibility = Visibility.Visible;
                InitProcessPanel.Visibility = Visibility.Collapsed;

                // Awaiting an empty operation at Loaded priority lets the newly visible panel
                // finish loading before SharedState.Current is queried. The Render-priority wait
                // that follows lets the default control draw before ReloadData runs.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);

                (SharedState.Current() as UCDownloadList)?.SetToDefaultControl();

                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

                LogToWindow(StringTable.LocalizedText600());
                SharedState.Current()?.ReloadData();
                LogToWindow(StringTable.LocalizedText601());

                // The web start waits until the dispatcher is idle, after the reload has been
                // queued and rendered.
                if (AppState.StartupArguments.Contains('|'))
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

                    LogToWindow(StringTable.LocalizedText602());

                    await WebStartLauncher.RunWebStartAsync();

                    LogToWindow(StringTable.LocalizedText603());
                }
            }
            catch (Exception ex)
            {
                // Any failure in the sequence is logged and also shown in a message box owned by
                // this window.
                LogToWindow(StringTable.LocalizedText594() + ex.Message);
                await Dispatcher.InvokeAsync(() =>
                    CustomMessageBox.Show(StringTable.LocalizedText594() + ex.Message,
                        StringTable.LocalizedText163(), false, this));
            }
        }

        private void UpdateProgress(int value)
        {
            // Calls from other threads are marshalled synchronously to the UI thread. The value is
            // added to the panel's progress, not set as an absolute value.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(value));
                return;
            }

            InitProcessPanel.AddProgress(value);
        }

        /// <summary>
        /// Returns false when update checks are disabled, when no update exists or when the updater
        /// executable is missing. It returns true only after the updater has started and Shutdown
        /// has been queued.
        /// </summary>
        private async Task<bool> CheckForApplicationUpdateAsync(WebStartParaModel parameters)
        {
            if (!parameters.CheckUpdate)
            {
                LogToWindow(StringTable.LocalizedText604());
                return false;
            }

            UpdateCheckResult result = await Task.Run(() =>
                UpdateService.CheckForUpdate(StringTable.LocalizedText593(), null));

            LogToWindow(StringTable.LocalizedText605() + result.CurrentVersion + StringTable.LocalizedText606() +
                        result.ServerVersion);

            if (!result.HasUpdate)
            {
                return false;
            }

            var updaterPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, StringTable.LocalizedText607(),
                StringTable.LocalizedText608()));
            if (!File.Exists(updaterPath))
            {
                LogToWindow(StringTable.LocalizedText609() + updaterPath);
                return false;
            }

            var gameUri = WebStartLauncher.BuildGameUri();

            // The updater receives the server version, the game URI and the patch file URL, joined
            // by the same string-table separator.
            var parameter = $"{result.ServerVersion}{StringTable.LocalizedText6()}{gameUri}{StringTable.LocalizedText6()}{result.PatchFileUrl}";

            Process.Start(updaterPath, parameter);

            LogToWindow(StringTable.LocalizedText610() + updaterPath + StringTable.LocalizedText6() + parameter);
            await Dispatcher.InvokeAsync(() => { Application.Current.Shutdown(); });

            return true;
        }

        /// <summary>
        /// Despite its name, this writes only to Logger, never to a window control.
        /// </summary>
        private static void LogToWindow(string message)
        {
            Logger.Log(message, false);
        }

        /// <summary>
        /// SourceInitialized fires once the native handle exists, which the Windows 11 corner and
        /// caption calls operate on.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            if (!WindowsVersion.IsWindows11OrNewer())
            {
                return;
            }

            WindowChrome.ApplyRoundedCorners(this);
            WindowChrome.SetCaptionColor(this, ThemeColors.AccentColor);
        }

        private void OnLocationChanged(object? sender, EventArgs e)
        {
            if (AppState.WindowSettings != null)
            {
                AppState.WindowSettings.XLocation = (int)Left;
                AppState.WindowSettings.YLocation = (int)Top;
            }
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyRoundedBorderClip();

            // Size is saved only in the Normal state, so a maximized or minimized size never
            // overwrites the restore size.
            if (AppState.WindowSettings != null && WindowState == WindowState.Normal)
            {
                AppState.WindowSettings.Width = (int)ActualWidth;
                AppState.WindowSettings.Height = (int)ActualHeight;
            }
        }
        private void OnStateChanged(object? sender, EventArgs e)
        {
            UpdateTitleBarButtons();
            // Caption text and border follow the state, so maximize, restore and minimize all keep
            // the title bar and corners consistent.
            RefreshBorderAppearance();
        }
        private void MainWindow_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            // The icon is reloaded at the new scale so it stays sharp when the window moves to a
            // monitor with different DPI.
            LoadWindowIcon();
            ApplyRoundedBorderClip();
        }
    }
}
