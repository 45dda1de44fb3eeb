/*
 * Edits one product's folder and auto-install choice in a modal dialog. Show looks the product up
 * in AppState.Config and skips the window when the path is already set and open is false;
 * otherwise it fills the path box from the product's FileSavePath or the global install path. Once
 * loaded, the window centres on the saved centre point and starts a free-space check that sets
 * _checkSpace; browsing for a folder runs the check again. Confirm writes the one folder to both
 * FileSavePath and InstallPath, clears the manifest trust when the resolved folder changed, stops
 * the web-start service and closes with true.
 */
using CalreZa.Models;
using CalreZa.Utility;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Core;
using Localization;

namespace CalreZa.Dialogs
{
    /// <summary>
    /// Settings of a game whose files download straight into its install folder (install mode 1):
    /// one folder, used for both download and install, and the auto-install choice. Sibling of
    /// GameSettingsWindow, which keeps the two folders apart.
    /// </summary>
    public partial class TorrentScatterSettingsWindow : Window
    {
        /// <summary>
        /// Corner radius that RootBorder and the clip use before Windows 11; on Windows 11 the
        /// frame is rounded by ApplyRoundedCorners instead.
        /// </summary>
        private const double WindowRadius = 10.0;
        private readonly ProductSetting _productSetting;
        /// <summary>
        /// Bytes needed, compared with the drive's free bytes and shown in GB through ConvertToGB
        /// (1024³ bytes per GB).
        /// </summary>
        private readonly long _requiredSpace;
        /// <summary>
        /// Appended to a browsed folder, so picking D:\Games yields D:\Games joined with this name.
        /// </summary>
        private readonly string productFolderName;
        /// <summary>Cleared when the drive has less free space than required; Confirm warns but still saves.</summary>
        private bool _checkSpace = true;

        private TorrentScatterSettingsWindow(long requiredSpace, string productFolderName, ProductData productData, ProductSetting productSetting)
        {
            // Must be set before InitializeComponent, as in GameSettingsWindow.
            AllowsTransparency = !global::App.WindowsVersion.IsWindows11OrNewer();
            InitializeComponent();
            // Windows 11 gets the theme background and a system-rounded frame; older systems get a
            // transparent window whose border draws and clips the corners.
            if (global::App.WindowsVersion.IsWindows11OrNewer())
            {
                Background = (Brush)FindResource("WinBgBrush");
            }
            else
            {
                Background = Brushes.Transparent;
                RootBorder.CornerRadius = new CornerRadius(WindowRadius);
            }

            // SourceInitialized is the first point at which the window has a native handle, so the
            // Windows 11 chrome calls are made here rather than in the constructor.
            SourceInitialized += (s, e) =>
            {
                if (global::App.WindowsVersion.IsWindows11OrNewer())
                {
                    global::App.WindowChrome.ApplyRoundedCorners(this);
                    global::App.WindowChrome.SetCaptionColor(this, ThemeColors.AccentColor);
                }
            };
            // The clip depends on the rendered size, so it is applied again on every size or DPI
            // change; on Windows 11 UpdateRoundedOverlay returns at once.
            SizeChanged += (s, e) => UpdateRoundedOverlay();
            DpiChanged += (s, e) => UpdateRoundedOverlay();

            _requiredSpace = requiredSpace;
            this.productFolderName = productFolderName;
            _productSetting = productSetting;
            TitleText.Text = productData.ProductName;
            Loaded += (s, e) =>
            {
                if (AppState.WindowSettings != null)
                {
                    // Centres on the saved point: with XCenterLoc 960 and Width 500, Left becomes
                    // 710; EnsureOnScreen then runs on the result.
                    Left = AppState.WindowSettings.XCenterLoc - (Width / 2);
                    Top = AppState.WindowSettings.YCenterLoc - (Height / 2);
                }
                global::App.WindowPositioner.EnsureOnScreen(this);
                UpdateRoundedOverlay();
                // Runs after Show has filled InstallPathBox, so the folder shown is the one
                // measured; the task is not awaited and reports through ShowSpaceStatus.
                _ = CheckDiskSpaceAsync();
            };
        }

        /// <summary>
        /// Returns OK without a window when the product already has its folder set, unless open is
        /// true. An unknown productId returns Cancel.
        /// </summary>
        public static AppDialogResult Show(string productId, string productFolderName, long plannedSize, ProductData productData, bool open = false)
        {
            var product = AppState.Config.Products.FirstOrDefault(x => x.ProductID == productId);
            if (product == null)
                return AppDialogResult.Cancel;

            if (!open && product.IfSetPath)
                return AppDialogResult.OK;

            // The window edits this same config entry, so Confirm's changes land on
            // AppState.Config directly; Show saves nothing itself.
            var setterWindow = new TorrentScatterSettingsWindow(plannedSize, productFolderName, productData, product);
            if (Application.Current?.MainWindow != null)
                setterWindow.Owner = Application.Current.MainWindow;
            setterWindow.RestoreWindowPlacementFromParent();
            setterWindow.InstallPathBox.Text = product.FileSavePath ?? AppState.Config.GameInstallPath;
            setterWindow.AutoInstallCheckBox.IsChecked = product.IfAutoInstall;

            // Only DialogResult = true from Confirm gives OK; a false or null result from any
            // other way of closing gives Cancel.
            return setterWindow.ShowDialog() == true ? AppDialogResult.OK : AppDialogResult.Cancel;
        }

        private void OnTitleBarMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void UpdateRoundedOverlay()
        {
            if (global::App.WindowsVersion.IsWindows11OrNewer())
                return;
            global::App.ElementClipper.ApplyClip(RootBorder, WindowRadius);
        }

        private async Task CheckDiskSpaceAsync()
        {
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which
                // ShowSpaceStatus needs in order to change the label.
                var (available, _, timedOut) = await global::App.DiskSpace.GetFreeSpaceAsync(InstallPathBox.Text ?? AppPath.DownloadPath, null!, global::App.DiskSpace.DefaultTimeoutMs).ConfigureAwait(true);
                ShowSpaceStatus(available, timedOut);
            }
            catch (Exception ex)
            {
                // A failed check is only logged; the label and _checkSpace keep whatever the
                // previous check left.
                global::App.Logger.Log(StringTable.LocalizedText576() + ex.Message, false);
            }
        }

        /// <summary>
        /// A timeout shows the waiting text; a drive that could not be measured shows the required
        /// size only, in gray, and does not block.
        /// </summary>
        private void ShowSpaceStatus(long available, bool timedOut)
        {
            // Gray and _checkSpace true are reset on every result, so a later check can undo an
            // earlier shortfall; only a measured shortfall changes them.
            InstallSpaceLabel.Foreground = new SolidColorBrush(Color.FromRgb(140, 140, 140));
            _checkSpace = true;
            if (timedOut)
            {
                // A timeout leaves _checkSpace true, so Confirm shows no warning.
                InstallSpaceLabel.Text = StringTable.LocalizedText340();
                return;
            }

            if (available < 0)
            {
                InstallSpaceLabel.Text = $"{StringTable.LocalizedText346()}{Utilities.ConvertToGB(_requiredSpace):F2}{StringTable.LocalizedText343()}";
                return;
            }

            // Equal amounts count as enough: 10 GB free for 10 GB required passes.
            bool enough = available >= _requiredSpace;
            if (!enough)
            {
                InstallSpaceLabel.Foreground = Brushes.Red;
                _checkSpace = false;
            }

            // Example: required 5368709120 and free 2147483648 bytes read 5.00 and 2.00, followed
            // by the shortfall text, in red.
            InstallSpaceLabel.Text = $"{StringTable.LocalizedText345()}{Utilities.ConvertToGB(_requiredSpace):F2}{StringTable.LocalizedText161()}{Utilities.ConvertToGB(available):F2}{(enough ? StringTable.LocalizedText343() : StringTable.LocalizedText342())}";
        }

        private void BrowseInstallPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The folder can't change while another operation is running.
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText221(), StringTable.LocalizedText163(), false, this);
                return;
            }

            // A cancelled picker returns null, which leaves the path and the space status
            // unchanged.
            var folderPath = global::App.FileDialogs.ShowFolderPickerDialog(this, StringTable.LocalizedText222());
            if (folderPath != null)
            {
                // The check is run again because the new folder may be on another drive.
                InstallPathBox.Text = Path.Combine(folderPath, productFolderName);
                _ = CheckDiskSpaceAsync();
            }
        }

        private async void OnOpenContractClicked(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same licence text and code page as GameSettingsWindow; failures are only logged.
                using var response = await APISender.HttpGetAsync(StringTable.LocalizedText577() + _productSetting.ProductID + StringTable.LocalizedText578(), StringTable.LocalizedText18());
                // A failed status shows a message and leaves the checkbox as it was.
                if (!response.IsSuccessStatusCode)
                {
                    CustomMessageBox.Show(StringTable.LocalizedText579(), StringTable.LocalizedText580(), false, this);
                    return;
                }

                // Code page 950 can only be resolved because OnStartup registers
                // CodePagesEncodingProvider.
                var contractText = Encoding.GetEncoding(950).GetString(await response.Content.ReadAsByteArrayAsync());
                // Auto-install follows the licence answer.
                AutoInstallCheckBox.IsChecked = ContractWindow.Show(contractText, false, this) == AppDialogResult.OK;
            }
            catch (Exception ex)
            {
                global::App.Logger.Log(ex.Message, false);
            }
        }

        private void OnConfirmButtonClicked(object sender, MouseButtonEventArgs e)
        {
            // An empty box saves nothing and keeps the dialog open.
            if (string.IsNullOrWhiteSpace(InstallPathBox.Text))
                return;

            if (!_checkSpace)
                CustomMessageBox.Show(StringTable.LocalizedText348(), StringTable.LocalizedText163(), false, this);

            // Trust is kept only when the resolved folder is unchanged.
            var originalResolvedPath = Path.GetFullPath(_productSetting.FileSavePath ?? AppPath.DownloadPath);
            // Both sides go through GetFullPath and a case-insensitive compare, so C:\Games\X and
            // c:\games\x count as the same folder; a saved null path compares as the Downloads
            // folder.
            if (!string.Equals(originalResolvedPath, Path.GetFullPath(InstallPathBox.Text), StringComparison.OrdinalIgnoreCase))
                _productSetting.ClearManifestSha256Trust();

            // One folder serves both download and install in this mode.
            _productSetting.FileSavePath = InstallPathBox.Text;
            _productSetting.InstallPath = InstallPathBox.Text;
            // With IfSetPath true, the next Show returns OK without opening the window unless open
            // is passed.
            _productSetting.IfSetPath = true;
            _productSetting.IfAutoInstall = AutoInstallCheckBox.IsChecked == true;

            try
            {
                // Runs after the settings are written; a failure is logged and shown, but the
                // dialog still closes with OK.
                global::App.WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                global::App.Logger.Log(ex.Message, false);
                CustomMessageBox.Show(StringTable.LocalizedText349(), StringTable.LocalizedText163(), false, this);
            }

            // Setting DialogResult closes the modal window and makes Show return OK.
            DialogResult = true;
        }

        private void OnCloseButtonClicked(object sender, MouseButtonEventArgs e)
        {
            // Cancel leaves the product setting untouched.
            DialogResult = false;
        }
    }
}
