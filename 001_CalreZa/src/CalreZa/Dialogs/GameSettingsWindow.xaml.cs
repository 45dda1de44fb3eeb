/*
 * Shows a modal dialog for one product where the user picks download and install folders and an
 * auto-install option, and warns when the chosen drives lack free space. The static Show looks up
 * the product and returns OK without showing anything if its paths are already set, unless open is
 * true. Otherwise it fills the boxes from the product or the global config and runs ShowDialog. On
 * Loaded the window positions itself and starts an asynchronous free-space check, and browsing for
 * a folder reruns the check synchronously. Both checks feed ShowSpaceStatus, which sets the labels
 * and the _checkSpace flag read by the confirm handler; that handler writes the choices back to
 * the ProductSetting.
 */
using CalreZa.Models;
using CalreZa.Utility;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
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
    /// GameSettingsWindow.xaml 的互動邏輯
    /// </summary>
    public partial class GameSettingsWindow : Window
    {
        /// <summary>
        /// Corner radius in device-independent units, used for the border and its clip only on
        /// systems older than Windows 11.
        /// </summary>
        private const double WindowRadius = 10.0;
        private readonly ProductSetting _productSetting;
        /// <summary>
        /// Required sizes, compared directly with the free-space values, so both must use the same
        /// unit; set once by the constructor.
        /// </summary>
        private readonly long _requiredDownloadSpace;
        private readonly long _requiredInstallSpace;	
        private readonly string productFolderName;	
        /// <summary>
        /// Starts true and is reset to true at the start of every ShowSpaceStatus call; only a
        /// known free space smaller than a requirement sets it false.
        /// </summary>
        private bool _checkSpace = true;
        private const string _pciUrl = "http://license-cdn.example/license/";

        /// <summary>
        /// Private so windows are only created through Show, which fills the path boxes before
        /// ShowDialog raises Loaded and the first space check reads them.
        /// </summary>
        private GameSettingsWindow(long totalDownload, long totalInstall, string productFolderName, ProductSetting productSetting)
        {
            // Transparency is only enabled for the custom rounded look on pre-Windows 11 systems,
            // and it is set before InitializeComponent because WPF rejects changing it once the
            // window is shown.
            AllowsTransparency = !global::App.WindowsVersion.IsWindows11OrNewer();
            InitializeComponent();
            if (global::App.WindowsVersion.IsWindows11OrNewer())
            {
                // Windows 保持原生
                this.Background = (System.Windows.Media.Brush)this.FindResource("WinBgBrush");
            }
            else
            {
                this.Background = System.Windows.Media.Brushes.Transparent;
                RootBorder.CornerRadius = new CornerRadius(WindowRadius);
            }
            // The native corner and caption calls need the window handle, which exists only from
            // SourceInitialized onward.
            SourceInitialized += (s, e) =>
            {
                if (global::App.WindowsVersion.IsWindows11OrNewer())
                {
                    global::App.WindowChrome.ApplyRoundedCorners(this);
                    global::App.WindowChrome.SetCaptionColor(this, ThemeColors.AccentColor);
                }
            };

            //仿win10圓角
            SizeChanged += (s, e) => UpdateRoundedOverlay();
            // Size and DPI changes alter the border's geometry, so the clip is recomputed each
            // time.
            DpiChanged += (s, e) => UpdateRoundedOverlay();

            _requiredDownloadSpace = totalDownload;
            _requiredInstallSpace = totalInstall;
            this.productFolderName = productFolderName;
            _productSetting = productSetting;
            Loaded += (s, e) =>
            {
                // Centres the window on the saved centre point, e.g. XCenterLoc 800 and Width 400
                // give Left 600, then passes the result to EnsureOnScreen.
                if (AppState.WindowSettings != null)
                {
                    Left = AppState.WindowSettings.XCenterLoc - (Width / 2);
                    Top = AppState.WindowSettings.YCenterLoc - (Height / 2);
                }
                global::App.WindowPositioner.EnsureOnScreen(this);

                global::App.DiagnosticLog.Log("DL_USER_ACTION_START", _productSetting.ProductID); // 用戶開始設定路徑
                global::App.DiagnosticLog.LogWindowPosition("DL_USER_ACTION_END", this, _productSetting.ProductID);

                UpdateRoundedOverlay();
                // Discarded task: the method catches its own exceptions, and the dialog stays
                // responsive while the drives are queried.
                _ = CheckDiskSpaceAndRequirementAsync();
            };
        }

        /// <summary>
        /// Returns Cancel for an unknown product id, and OK without a window when the product
        /// already has paths and open is false; otherwise OK only if the dialog closed with
        /// DialogResult true, so any other close yields Cancel.
        /// </summary>
        public static AppDialogResult Show(string productId, string productFolderName, long dlSpace, long installSpace, bool open = false)
        {
            global::App.DiagnosticLog.Log("DL_SHOW_WINDOW_CALL", productId); // 開始顯示遊戲設定視窗
            var product = AppState.Config.Products.FirstOrDefault(x => x.ProductID == productId);
            if (product == null)
            {
                global::App.DiagnosticLog.Log("DL_PRODUCT_NOT_FOUND", productId); // 顯示遊戲設定視窗時遊戲資料不存在
                return AppDialogResult.Cancel;
            }

            if (!open && product.IfSetPath)
            {
                global::App.DiagnosticLog.Log("DL_SKIP_WINDOW", productId); // 遊戲已設定的情況直接使用設定
                return AppDialogResult.OK; // No need to show if already configured
            }

            global::App.DiagnosticLog.Log("DL_NEED_WINDOW", productId); // 需要顯示遊戲設定視窗
            var setterWindow = new GameSettingsWindow(dlSpace, installSpace, productFolderName, product);
            if(Application.Current?.MainWindow != null)
                setterWindow.Owner = Application.Current.MainWindow;
            setterWindow.RestoreWindowPlacementFromParent();
            // A null product path falls back to the global config default for that box.
            setterWindow.FileSavePathBox.Text = product.FileSavePath ?? AppState.Config.FileSavePath;
            setterWindow.InstallPathBox.Text = product.InstallPath ?? AppState.Config.GameInstallPath;
            setterWindow.AutoInstallCheckBox.IsChecked = product.IfAutoInstall;

            global::App.DiagnosticLog.Log("DL_SHOW_DIALOG", productId); // 顯示遊戲設定視窗對話框
            var result = setterWindow.ShowDialog();
            global::App.DiagnosticLog.Log("DL_SHOW_RESULT", $"{productId} 對話框結果為 {result}"); // 遊戲設定視窗對話框結果
            return result == true ? AppDialogResult.OK : AppDialogResult.Cancel;
        }

        private void OnTitleBarMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void UpdateRoundedOverlay()
        {
            if (global::App.WindowsVersion.IsWindows11OrNewer())
            {
                // Windows 保持原生
                return;
            }
            global::App.ElementClipper.ApplyClip(RootBorder, WindowRadius);
        }

        private void UpdatePathTextCheck()
        {
            // Synchronous variant used after browsing, so it holds the UI thread for up to the
            // default timeout; both paths fall back to the download default.
            string downloadPath = FileSavePathBox.Text ?? AppPath.DownloadPath;
            string installPath = InstallPathBox.Text ?? AppPath.DownloadPath;
            var (downloadAvailable, installAvailable) = global::App.DiskSpace.GetFreeSpaceWithTimeout(downloadPath, installPath, global::App.DiskSpace.DefaultTimeoutMs, out var timedOut);
            ShowSpaceStatus(downloadAvailable, installAvailable, timedOut);
        }

        /// <summary>
        /// A negative available value means the size is unknown: the label then shows only the
        /// requirement, in gray, and leaves _checkSpace alone. Example: required 5,000,000 with
        /// 3,000,000 available turns the label red and sets _checkSpace false, while 6,000,000
        /// available keeps it gray.
        /// </summary>
        private void ShowSpaceStatus(long downloadAvailable, long installAvailable, bool timedOut)
        {
            var redBrush = Brushes.Red;
            var grayBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)); // #8C8C8C;

            // 預設使用灰色
            DownloadSpaceLabel.Foreground = grayBrush;
            InstallSpaceLabel.Foreground = grayBrush;
            _checkSpace = true;

            // On timeout both labels show the same notice and _checkSpace stays true, so
            // confirming does not warn.
            if (timedOut)
            {
                DownloadSpaceLabel.Text = StringTable.LocalizedText340();
                InstallSpaceLabel.Text = StringTable.LocalizedText340();
                return;
            }

            if (downloadAvailable >= 0)
            {
                if (downloadAvailable < _requiredDownloadSpace)
                {
                    DownloadSpaceLabel.Foreground = redBrush;
                    _checkSpace = false;
                    DownloadSpaceLabel.Text = $"{StringTable.LocalizedText341()}{Utilities.ConvertToGB(_requiredDownloadSpace):F2}{StringTable.LocalizedText161()}{Utilities.ConvertToGB(downloadAvailable):F2}{StringTable.LocalizedText342()}";
                }
                else
                {
                    DownloadSpaceLabel.Foreground = grayBrush;
                    DownloadSpaceLabel.Text = $"{StringTable.LocalizedText341()}{Utilities.ConvertToGB(_requiredDownloadSpace):F2}{StringTable.LocalizedText161()}{Utilities.ConvertToGB(downloadAvailable):F2}{StringTable.LocalizedText343()}";
                }
            }
            else
            {
                DownloadSpaceLabel.Foreground = grayBrush;
                DownloadSpaceLabel.Text = $"{StringTable.LocalizedText344()}{Utilities.ConvertToGB(_requiredDownloadSpace):F2}{StringTable.LocalizedText343()}";
            }

            if (installAvailable >= 0)
            {
                if (installAvailable < _requiredInstallSpace)
                {
                    InstallSpaceLabel.Foreground = redBrush;
                    _checkSpace = false;
                    InstallSpaceLabel.Text = $"{StringTable.LocalizedText345()}{Utilities.ConvertToGB(_requiredInstallSpace):F2}{StringTable.LocalizedText161()}{Utilities.ConvertToGB(installAvailable):F2}{StringTable.LocalizedText342()}";
                }
                else
                {
                    InstallSpaceLabel.Foreground = grayBrush;
                    InstallSpaceLabel.Text = $"{StringTable.LocalizedText345()}{Utilities.ConvertToGB(_requiredInstallSpace):F2}{StringTable.LocalizedText161()}{Utilities.ConvertToGB(installAvailable):F2}{StringTable.LocalizedText343()}";
                }
            }
            else
            {
                InstallSpaceLabel.Foreground = grayBrush;
                InstallSpaceLabel.Text = $"{StringTable.LocalizedText346()}{Utilities.ConvertToGB(_requiredInstallSpace):F2}{StringTable.LocalizedText343()}";
            }
        }


        private async Task CheckDiskSpaceAndRequirementAsync()
        {
            global::App.DiagnosticLog.Log(StringTable.LocalizedText574(), _productSetting.ProductID);
            try
            {
                var downloadPath = FileSavePathBox.Text ?? AppPath.DownloadPath;
                var installPath = InstallPathBox.Text ?? AppPath.DownloadPath;
                // ConfigureAwait(true) resumes on the UI thread, which ShowSpaceStatus needs
                // because it writes to controls.
                var (downloadAvailable, installAvailable, timedOut) = await global::App.DiskSpace.GetFreeSpaceAsync(downloadPath, installPath, global::App.DiskSpace.DefaultTimeoutMs).ConfigureAwait(true);
                ShowSpaceStatus(downloadAvailable, installAvailable, timedOut);
                global::App.DiagnosticLog.Log(StringTable.LocalizedText575(), _productSetting.ProductID);
            }
            catch (Exception ex)
            {
                global::App.Logger.Log(StringTable.LocalizedText576() + ex.Message, false);
            }
        }

        private void BrowseFileSavePath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Browsing is refused while the app is busy, with a message shown over this window.
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText221(), StringTable.LocalizedText163(), false, this);
                return;
            }

            var folderPath = global::App.FileDialogs.ShowFolderPickerDialog(
                this,
                StringTable.LocalizedText222()
            );

            // A null result leaves the box and the labels as they were; otherwise the product
            // folder name is appended to the chosen folder, e.g. D:\Games and X give D:\Games\X.
            if (folderPath != null)
            {
                // 自動拼接路徑
                FileSavePathBox.Text = $@"{folderPath}\{productFolderName}";
                UpdatePathTextCheck();
            }

        }

        private void BrowseInstallPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText221(), StringTable.LocalizedText163(), false, this);
                return;
            }

            var folderPath = global::App.FileDialogs.ShowFolderPickerDialog(
                this,
                StringTable.LocalizedText222()
            );

            // Same pattern as the download box, applied to the install path.
            if (folderPath != null)
            {
                InstallPathBox.Text = $@"{folderPath}\{productFolderName}";
                UpdatePathTextCheck();
            }

        }

        /// <summary>
        /// Exceptions from an async void handler would reach the dispatcher, so the whole body sits
        /// inside the try/catch.
        /// </summary>
        private async void OnOpenContractClicked(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var response = await APISender.HttpGetAsync(StringTable.LocalizedText577() + _productSetting.ProductID + StringTable.LocalizedText578(), StringTable.LocalizedText18());
                if (response.IsSuccessStatusCode)
                {
                    // The body is read as raw bytes and decoded with code page 950, so the charset
                    // the response declares is not used.
                    var encoding = Encoding.GetEncoding(950);
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var contractText = encoding.GetString(bytes);
                    response.Dispose();
                    var result = ContractWindow.Show(contractText, false, this);
                    // Accepting the contract ticks auto-install; any other result clears it, even
                    // if it was ticked before.
                    AutoInstallCheckBox.IsChecked = result == AppDialogResult.OK;
                }
                else
                {
                    response.Dispose();
                    CustomMessageBox.Show(StringTable.LocalizedText579(), StringTable.LocalizedText580(), false, this);
                }
            }
            catch (Exception ex)
            {
                global::App.Logger.Log(ex.Message, false);
            }
        }

        private void OnConfirmButtonClicked(object sender, MouseButtonEventArgs e)
        {
            // This only warns: saving continues after the message is closed.
            if (!_checkSpace)
            {
                CustomMessageBox.Show(StringTable.LocalizedText348(), StringTable.LocalizedText163(), false, this);
            }

            // Preserve trust only when the resolved file save path is actually unchanged.
            var originalResolvedPath = Path.GetFullPath(_productSetting.FileSavePath ?? AppPath.DownloadPath);
            // Both paths are normalised before comparing, so D:\Games\..\Games\X and d:\games\X
            // count as unchanged and keep the stored manifest trust.
            var newResolvedPath = Path.GetFullPath(FileSavePathBox.Text ?? AppPath.DownloadPath);
            if (!string.Equals(originalResolvedPath, newResolvedPath,
                               StringComparison.OrdinalIgnoreCase))
            {
                // 路徑真的被改變了，才清除信任
                _productSetting.ClearManifestSha256Trust();
            }

            // Only this handler writes the choices back; closing through the close button leaves
            // _productSetting untouched.
            _productSetting.FileSavePath = FileSavePathBox.Text;
            _productSetting.InstallPath = InstallPathBox.Text;
            _productSetting.IfSetPath = true;
            _productSetting.IfAutoInstall = AutoInstallCheckBox.IsChecked == true;

            // A failure to stop the service is logged and reported, but the dialog still closes
            // with true.
            try
            {
                global::App.WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                global::App.Logger.Log(ex.Message, false);
                CustomMessageBox.Show(StringTable.LocalizedText349(), StringTable.LocalizedText163(), false, this);
            }

            DialogResult = true;
        }

        private void OnCloseButtonClicked(object sender, MouseButtonEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return false.
            DialogResult = false;
        }        
    }
}
