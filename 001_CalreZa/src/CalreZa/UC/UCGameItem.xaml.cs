/*
 * Drives one product tile in the game list. It loads the tile's poster and titles from shared app
 * state, then turns clicks on its primary, update, repair, settings and folder actions into
 * download, install, removal and launch flows that run as background tasks in other classes.
 * Shared state lives in AppState (config, catalog, busy flag and current product) and in counters
 * on this control. The counters installAttempt, sessionVersion and cancelVersion are bumped so
 * that stale background callbacks can tell they are out of date and drop their UI updates.
 * Background work reports back through methods that marshal onto the WPF dispatcher, and verify
 * progress is merged under a lock so that only the latest values are painted. When torrent data is
 * missing, an action starts ReloadData and retries once the reload task completes.
 */
#nullable enable
using App;
using BencodeNET.Torrents;
using Core;
using CalreZa.Dialogs;
using CalreZa.Models;
using CalreZa.Utility;
using Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalreZa.UC
{
    /// <summary>
    /// UCGameItem.xaml 的互動邏輯
    /// </summary>
    public partial class UCGameItem : UserControl
    {
        /// <summary>
        /// Key for every lookup into the catalog, the product entries and the per-product config
        /// list.
        /// </summary>
        readonly string productId;
        /// <summary>
        /// Poster address; a blank value means no poster is ever requested.
        /// </summary>
        readonly string picUrl;
        /// <summary>
        /// Set by BeginDownload when an update flow starts, and cleared on cancel, failure or
        /// cleanup. While it is true, SetProgressValue ignores lower values and the primary button
        /// is not re-enabled when a flow ends.
        /// </summary>
        internal volatile bool IsInstalled;
        /// <summary>
        /// Read and cleared on the UI thread when RunDownloadFlowAsync finishes; if it was set, a
        /// fresh BeginDownload follows at once.
        /// </summary>
        internal volatile bool PendingReinstallFlag;
        /// <summary>
        /// One-shot starting value for the progress bar, consumed and reset to null by the next
        /// BeginDownload.
        /// </summary>
        internal int? PendingProgressValue;
        /// <summary>
        /// Incremented by each BeginDownload and by the cancel branch of HandlePrimaryAction, so a
        /// failing older flow sees IsCurrentInstallAttempt return false and leaves the UI alone.
        /// </summary>
        int installAttempt;
        /// <summary>
        /// Task of the most recent update flow; new flows and the cancel path await it first so two
        /// flows never overlap.
        /// </summary>
        Task? installTask;
        /// <summary>
        /// True from BeginNewSession until a cancel or reset; IsCurrentSession requires it as well
        /// as a matching session number.
        /// </summary>
        internal volatile bool IsDownloading;
        /// <summary>
        /// Incremented on every session start and cancel; the value returned by BeginNewSession
        /// identifies that download session.
        /// </summary>
        int sessionVersion;
        /// <summary>
        /// One source per session; set to null by ResetCancelSource, after which
        /// GetCancellationToken hands out CancellationToken.None.
        /// </summary>
        CancellationTokenSource? cancelSource;
        Task? downloadTask;
        /// <summary>
        /// Set on the first stop click so further clicks during the same download do nothing until
        /// ResetAfterStop clears it.
        /// </summary>
        internal volatile bool IsStopRequested;
        /// <summary>
        /// When set, the next primary click skips the settings dialog and goes straight to
        /// StartInstallFlow.
        /// </summary>
        bool readyToStart;
        /// <summary>
        /// Bumped on every session start, cancel and reset; progress reports stamped with an older
        /// value are dropped.
        /// </summary>
        int cancelVersion;
        /// <summary>
        /// The fields from here to pendingPathText are guarded by progressLock. This flag is true
        /// while a FlushProgress call is queued, so at most one dispatcher call is pending.
        /// </summary>
        bool progressFlushScheduled;
        int pendingSession;
        int pendingCancelVersion;
        int pendingDone;
        int pendingTotal;
        string pendingSizeText = StringTable.LocalizedText18();
        string pendingPathText = StringTable.LocalizedText18();
        readonly object progressLock = new object();
        ProductData? productData;
        /// <summary>
        /// Replaced with a new empty list on each BeginDownload.
        /// </summary>
        internal List<DownloadFileInfo> DownloadFiles = new List<DownloadFileInfo>();
        Torrent? torrent;
        /// <summary>
        /// Holds null until the first successful catalog lookup in Loaded, ReloadData,
        /// LaunchInstaller or OpenSettings assigns it.
        /// </summary>
        ProductInfo productInfo = null!;
        /// <summary>
        /// Task of the most recent RunProductFlowAsync; TryDeferUntilReloaded waits on it before
        /// retrying an action.
        /// </summary>
        Task? reloadTask;
        /// <summary>
        /// Count of reload flows in progress; the buttons are re-enabled only when it returns to
        /// zero.
        /// </summary>
        int reloadCount;
        /// <summary>
        /// Keeps only one retry queued behind a pending reload.
        /// </summary>
        bool waitingForReload;
        /// <summary>
        /// Blocks the primary action for as long as RemoveGameAsync runs.
        /// </summary>
        volatile bool isRemoving;
        /// <summary>
        /// Ensures the poster is requested on first visibility at most once.
        /// </summary>
        bool posterRequested;

        /// <summary>
        /// Window hosting this control, used as the owner for dialogs; null when the control is not
        /// in a window.
        /// </summary>
        Window? OwnerWindow => Window.GetWindow(this);
        internal void MarkReadyToStart() => readyToStart = true;
        public ProductInfo ProductInfo => productInfo;

        /// <summary>
        /// Buttons start disabled and are enabled again by the finally block of
        /// RunProductFlowAsync. Poster loading waits for the first visibility change.
        /// </summary>
        public UCGameItem(string productId, string picUrl)
        {
            InitializeComponent();
            this.productId = productId;
            this.picUrl = picUrl;
            SetButtonsEnabled(false);
            this.IsVisibleChanged += UCGameItem_IsVisibleChanged;
        }

        /// <summary>
        /// Null both when the catalog has not been loaded yet and when it has no entry for this
        /// product.
        /// </summary>
        ProductInfo? FindProductInfo() => AppState.ProductCatalog?.Products.FirstOrDefault(q => q.ProductId == productId);

        /// <summary>
        /// Returns the existing config entry for this product, or builds one from the global
        /// install and save paths plus the product folder name. For InstallMode 1 the download path
        /// equals the install path. The new entry is only added to the in-memory list; nothing here
        /// persists it.
        /// </summary>
        private ProductSetting GetOrCreateProductSetting(ProductInfo prodInfo)
        {
            var prodSettings = AppState.Config.Products;
            var prodSetting = prodSettings.FirstOrDefault(q => q.ProductID == productId);
            if (prodSetting != null) return prodSetting;
            //不存在就影創建一個
            string defInstallPath = AppState.Config.GameInstallPath + StringTable.LocalizedText83() + prodInfo.ProductFolderName;
            string defDownloadPath = prodInfo.InstallMode == 1
                ? defInstallPath
                : AppState.Config.FileSavePath + StringTable.LocalizedText83() + prodInfo.ProductFolderName;
            var productSetting = new ProductSetting() { InstallPath = defInstallPath, FileSavePath = defDownloadPath, ProductID = productId };
            prodSettings.Add(productSetting);
            return productSetting;
        }

        /// <summary>
        /// If the catalog lacks this product, the method returns before productInfo is set, and the
        /// buttons stay disabled from the constructor.
        /// </summary>
        void UCGameItem_Loaded(object sender, RoutedEventArgs e)
        {
            // 產品資料還沒從網路載入時 productData 將為 null
            productData = AppState.ProductEntries?.Find(q => q.ProductId == productId);
            var prodInfo = FindProductInfo();
            if (prodInfo == null) return;
            productInfo = prodInfo;
            GetOrCreateProductSetting(productInfo);
            LoadPosterImage();
            RefreshMetadataText();
            RefreshButtonsOnUi();
        }

        /// <summary>
        /// Load failures are only logged, so a bad poster never stops the tile from working.
        /// </summary>
        void LoadPosterImage()
        {
            if (string.IsNullOrWhiteSpace(picUrl))
                return;

            try
            {
                PosterImage.RequestLoad(picUrl);
            }
            catch (Exception ex)
            {
                WriteLog(StringTable.LocalizedText156() + ex.Message);
            }
        }

        void UCGameItem_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Skips the request when it was already made, the control is hidden, no address is
            // known, or the image is already present.
            if (posterRequested || !IsVisible || string.IsNullOrWhiteSpace(picUrl) || PosterImage.HasImage)
                return;

            posterRequested = true;
            LoadPosterImage();
        }

        /// <summary>
        /// Unlike RefreshTitleTexts, this leaves the existing title and date untouched when the
        /// entry is missing.
        /// </summary>
        void RefreshMetadataText()
        {
            productData = AppState.ProductEntries?.Find(q => q.ProductId == productId);

            if (productData == null)
                return;

            ProductTitleText.Text = VersionCatalog.BuildDisplayName(productId, productData);
            PublishDateText.Text = productData.GetPublishDateDisplay();
        }

        internal void SetTorrent(Torrent newTorrent) => torrent = newTorrent;
        internal Torrent? GetTorrent() => torrent;

        /// <summary>
        /// Flows capture the attempt number at start and compare it here before touching the UI.
        /// </summary>
        internal bool IsCurrentInstallAttempt(int attempt) => attempt == installAttempt;
        /// <summary>
        /// A session number counts as current only while a download is active; a cancel both bumps
        /// the number and clears IsDownloading.
        /// </summary>
        internal bool IsCurrentSession(int session) => session == sessionVersion && IsDownloading;
        internal CancellationToken GetCancellationToken() => cancelSource?.Token ?? CancellationToken.None;
        internal int GetCancelVersion() => Volatile.Read(ref cancelVersion);

        /// <summary>
        /// A stale session gets CancellationToken.None rather than the token of a newer session.
        /// </summary>
        internal CancellationToken GetCancellationTokenForSession(int session)
        {
            if (!IsCurrentSession(session) || cancelSource == null)
                return CancellationToken.None;
            return cancelSource.Token;
        }

        private void BumpCancelVersion()
        {
            Interlocked.Increment(ref cancelVersion);
        }

        /// <summary>
        /// The previous source is cancelled and disposed first, so an older run still holding its
        /// token observes cancellation. Example: with sessionVersion at 3 this returns 4, and any
        /// report tagged 3 then fails IsCurrentSession.
        /// </summary>
        internal int BeginNewSession()
        {
            cancelSource?.Cancel();
            cancelSource?.Dispose();
            cancelSource = new CancellationTokenSource();
            IsDownloading = true;
            IsStopRequested = false;
            BumpCancelVersion();
            return Interlocked.Increment(ref sessionVersion);
        }

        /// <summary>
        /// Cancels without disposing the source; ResetCancelSource disposes it later. Exceptions
        /// from Cancel are swallowed so the version bumps below always happen.
        /// </summary>
        internal void CancelCurrentSession()
        {
            try
            {
                cancelSource?.Cancel();
            }
            catch
            {
            }

            BumpCancelVersion();
            IsDownloading = false;
            // Advancing the session number makes the running session stale even if it ignores its
            // token.
            Interlocked.Increment(ref sessionVersion);
        }

        /// <summary>
        /// Callable from any thread; the button update is posted to the UI thread without waiting.
        /// </summary>
        internal void ResetAfterStop()
        {
            ResetCancelSource();
            IsStopRequested = false;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(EnablePrimaryActionIfIdle));
                return;
            }

            EnablePrimaryActionIfIdle();
        }

        /// <summary>
        /// Leaves cancelSource null, so GetCancellationToken returns CancellationToken.None until
        /// the next BeginNewSession.
        /// </summary>
        internal void ResetCancelSource()
        {
            IsDownloading = false;
            try
            {
                cancelSource?.Cancel();
            }
            catch
            {
            }

            cancelSource?.Dispose();
            cancelSource = null;
            BumpCancelVersion();
        }

        /// <summary>
        /// Uses a blocking Invoke, so a background caller waits until the button is enabled.
        /// </summary>
        internal void EnableActionOnUi()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => PrimaryActionBorder.IsEnabled = true));
                return;
            }

            PrimaryActionBorder.IsEnabled = true;
        }

        /// <summary>
        /// Called from verifier threads. Only the newest values are kept, and a dispatcher call is
        /// queued only when none is pending. Example: three reports arriving before the UI thread
        /// runs leave a single queued flush that paints the third.
        /// </summary>
        internal void ReportVerifyProgress(int session, int version, int done, int total, string sizeText, string pathText)
        {
            // Cheap early rejection of reports from a cancelled or replaced session, before taking
            // the lock.
            if (version != Volatile.Read(ref cancelVersion))
                return;

            lock (progressLock)
            {
                pendingSession = session;
                pendingCancelVersion = version;
                pendingDone = done;
                pendingTotal = total;
                pendingSizeText = sizeText;
                pendingPathText = pathText;
                if (progressFlushScheduled)
                    return;
                progressFlushScheduled = true;
            }

            // Background priority lets input and rendering run ahead of these text updates.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushProgress));
        }

        /// <summary>
        /// Takes a snapshot under the lock, paints it outside the lock, then checks whether newer
        /// values arrived in the meantime.
        /// </summary>
        private void FlushProgress()
        {
            while (true)
            {
                int session;
                int version;
                int done;
                int total;
                string sizeText;
                string pathText;
                lock (progressLock)
                {
                    // Clearing the flag at snapshot time means a report that arrives while
                    // painting queues its own flush or is picked up by the re-check below.
                    progressFlushScheduled = false;
                    session = pendingSession;
                    version = pendingCancelVersion;
                    done = pendingDone;
                    total = pendingTotal;
                    sizeText = pendingSizeText;
                    pathText = pendingPathText;
                }

                // Stops painting once the session has been cancelled or replaced after the report
                // was queued.
                if (version != Volatile.Read(ref cancelVersion) || !IsCurrentSession(session))
                    return;

                StatusText.Text = StringTable.LocalizedText157();
                ProgressDetailText.Text = $"{StringTable.LocalizedText158()}{done}{StringTable.LocalizedText54()}{total}";
                SizeText.Text = sizeText;
                PathText.Text = pathText;
                // Outside an update flow, the bar is shown full during verification.
                if (!IsInstalled)
                {
                    DownloadProgressBar.Value = 100d;
                }

                lock (progressLock)
                {
                    // Stops if a newer session started after the snapshot; that session's own
                    // reports will be painted instead.
                    if (pendingCancelVersion != version)
                        return;

                    // When counts changed and no flush is queued, the loop runs again to paint the
                    // newer values now instead of queueing another dispatcher call.
                    if ((pendingDone != done || pendingTotal != total) && !progressFlushScheduled)
                    {
                        progressFlushScheduled = true;
                        continue;
                    }
                }

                return;
            }
        }

        /// <summary>
        /// Waits for any unfinished download run before starting the next one, so two runs never
        /// share the same session fields.
        /// </summary>
        internal async Task StartDownloadTaskAsync(ProductSetting setting, ProductData data, Torrent downloadTorrent, int fileCount, string sizeText, string countText, ProductInstaller.ManifestCheckMode mode)
        {
            if (downloadTask != null && !downloadTask.IsCompleted)
            {
                await downloadTask.ConfigureAwait(false);
            }
            downloadTask = RunDownloadTaskAsync(setting, data, downloadTorrent, fileCount, sizeText, countText, mode);
            await downloadTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Session, cancel version and token are captured once and passed to the installer so that
        /// each of its progress reports can be checked against the current session.
        /// </summary>
        private async Task RunDownloadTaskAsync(ProductSetting setting, ProductData data, Torrent downloadTorrent, int fileCount, string sizeText, string countText, ProductInstaller.ManifestCheckMode mode)
        {
            int session = BeginNewSession();
            int version = GetCancelVersion();
            CancellationToken token = GetCancellationToken();

            try
            {
                try
                {
                    // Counted before the UI update so the status line can show how many entries
                    // will be checked.
                    int validCount = FileVerifier.CountValidEntries(data);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        SetStatusTexts($"{StringTable.LocalizedText403()}{validCount}", StringTable.LocalizedText157(), countText, sizeText, StringTable.LocalizedText188());
                        EnableActionOnUi();
                    });

                    await ProductInstaller.RunTorrentDownloadAsync(this, setting, data, downloadTorrent, productId, fileCount, sizeText, session, version, token, mode).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // On failure, readyToStart is set so the next primary click retries the run
                    // directly without reopening settings.
                    Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText423() + ex.Message, false);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        readyToStart = true;
                        SetStatusTexts(StringTable.LocalizedText174(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                        RefreshButtonsOnUi();
                    });
                }
            }
            finally
            {
                // Always runs, so the cancel source is released and the stop flag is cleared even
                // after a failure.
                await Dispatcher.InvokeAsync(new Action(ResetAfterStop));
            }
        }

        /// <summary>
        /// Ignored while a download run is still in progress; it needs both product data and a
        /// torrent.
        /// </summary>
        internal void StartInstallFlow()
        {
            if (downloadTask != null && !downloadTask.IsCompleted)
                return;

            if (productData == null || torrent == null)
            {
                ShowMessageDialog(StringTable.LocalizedText159());
                return;
            }

            SharedState.Current()?.ReSortGameList(productId);
            ProductSetting setting = GetOrCreateProductSetting(productInfo);
            int fileCount = torrent.Files.Count;
            // Both halves use the same total size, converted to gigabytes and formatted with the
            // same format string.
            string sizeText = ((float)Utilities.ConvertToGB(torrent.TotalSize)).ToString(StringTable.LocalizedText160())
                + StringTable.LocalizedText161()
                + ((float)Utilities.ConvertToGB(torrent.TotalSize)).ToString(StringTable.LocalizedText160())
                + StringTable.LocalizedText141();
            downloadTask = StartDownloadTaskAsync(setting, productData, torrent, fileCount, sizeText, $"{fileCount}{StringTable.LocalizedText54()}{fileCount}", ProductInstaller.ManifestCheckMode.Manual);
        }

        /// <summary>
        /// Starts the update flow on the UI thread and waits for it when called from another
        /// thread.
        /// </summary>
        internal void InvokeCompleteInstall()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => BeginDownload(new DownloadService())));
                return;
            }

            BeginDownload(new DownloadService());
        }

        /// <summary>
        /// Switches the primary and secondary actions together; background callers block until the
        /// UI thread has applied it.
        /// </summary>
        private void SetButtonsEnabled(bool isEnabled)
        {
            Action apply = () =>
            {
                PrimaryActionBorder.IsEnabled = isEnabled;
                SecondaryActionBorder.IsEnabled = isEnabled;
            };
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(apply);
                return;
            }

            apply();
        }

        /// <summary>
        /// Returns false when no reload is running, and the caller then shows its error. Returns
        /// true when a retry is queued or one is already waiting; in the second case the new retry
        /// is dropped and only the first one runs.
        /// </summary>
        private bool TryDeferUntilReloaded(Action retry)
        {
            if (reloadTask == null || reloadTask.IsCompleted)
                return false;

            if (waitingForReload)
                return true;

            waitingForReload = true;
            SetStatusTexts(StringTable.LocalizedText162(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
            _ = WaitForReloadThenAsync(retry);
            return true;
        }

        /// <summary>
        /// A failed reload is swallowed. The retry then runs on the UI thread only if the reload
        /// produced a torrent; otherwise the user sees the missing-data message.
        /// </summary>
        private async Task WaitForReloadThenAsync(Action retry)
        {
            try
            {
                if (reloadTask != null)
                {
                    await reloadTask.ConfigureAwait(false);
                }
            }
            catch
            {
            }
            finally
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    waitingForReload = false;
                    if (torrent != null)
                    {
                        retry();
                        return;
                    }

                    ShowMessageDialog(StringTable.LocalizedText159());
                }));
            }
        }

        /// <summary>
        /// Dialogs block and need the UI thread, so background callers are marshalled and wait for
        /// the result.
        /// </summary>
        internal AppDialogResult ShowMessageDialog(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => CustomMessageBox.Show(message, StringTable.LocalizedText163(), false, OwnerWindow));
            }

            return CustomMessageBox.Show(message, StringTable.LocalizedText163(), false, OwnerWindow);
        }

        /// <summary>
        /// Same as ShowMessageDialog but with a confirm choice and a caption that callers can set.
        /// </summary>
        internal AppDialogResult ShowConfirmDialog(string message, string caption = "確認")
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => CustomMessageBox.Show(message, caption, true, OwnerWindow));
            }

            return CustomMessageBox.Show(message, caption, true, OwnerWindow);
        }

        private static void WriteLog(string message)
        {
            Logger.Log(message, false);
        }

        /// <summary>
        /// Entry point for callers outside the tile. It refuses while an update flow is running and
        /// makes sure torrent data exists before running the primary action.
        /// </summary>
        public void PreStartDownload()
        {
            if (IsInstalled)
            {
                ShowMessageDialog(StringTable.LocalizedText164());
                return;
            }

            if (torrent == null)
            {
                // A reload is started only when none has run yet; if one is pending, the action is
                // retried after it ends.
                if (reloadTask == null)
                    ReloadData();

                if (TryDeferUntilReloaded(HandlePrimaryAction))
                    return;

                ShowMessageDialog(StringTable.LocalizedText159());
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(HandlePrimaryAction));
                return;
            }

            HandlePrimaryAction();
        }

        /// <summary>
        /// Re-enters itself on the UI thread so that the path selection always starts there.
        /// </summary>
        public void PreSelectGamePath()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(PreSelectGamePath));
                return;
            }

            SelectGamePath_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Refreshes the entry and title, resolves the catalog info and config entry, stores the
        /// executable name, then starts the install flow as reloadTask. Any missing piece shows a
        /// message and leaves the previous reloadTask in place.
        /// </summary>
        public void ReloadData()
        {
            productData = AppState.ProductEntries?.Find(q => q.ProductId == productId);
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(RefreshTitleTexts));
            }
            else
            {
                RefreshTitleTexts();
            }

            ProductInfo? info = FindProductInfo();
            if (info == null)
            {
                ShowMessageDialog(StringTable.LocalizedText165() + productId + StringTable.LocalizedText166());
                return;
            }

            productInfo = info;
            ProductSetting setting = GetOrCreateProductSetting(productInfo);
            if (productData == null)
            {
                ShowMessageDialog(StringTable.LocalizedText165() + productId + StringTable.LocalizedText167());
                return;
            }

            DownloadService service;
            // For InstallMode 1 the executable must resolve to a path relative to the download
            // root; if it does not, the reload stops here.
            if (productInfo.InstallMode == 1)
            {
                if (!productData.TryGetExecutableRelativeToDownloadRoot(out string relativePath))
                {
                    WriteLog(StringTable.LocalizedText168() + productId + StringTable.LocalizedText169() + productData.ExecutionPath);
                    ShowMessageDialog(StringTable.LocalizedText170());
                    return;
                }

                setting.ExcuteFileName = relativePath;
            }
            else
            {
                setting.ExcuteFileName = productData.ExecutionFileName;
            }

            service = new DownloadService();
            // The count is raised before the buttons are disabled, so a reload that ends at the
            // same moment cannot re-enable them too early.
            Interlocked.Increment(ref reloadCount);
            SetButtonsEnabled(false);
            reloadTask = RunProductFlowAsync(service, setting);
        }

        /// <summary>
        /// Errors from the install flow are logged and shown here, so reloadTask never ends faulted
        /// from them.
        /// </summary>
        private async Task RunProductFlowAsync(DownloadService service, ProductSetting setting)
        {
            try
            {
                try
                {
                    await ProductInstaller.StartInstallFlowAsync(this, service, productId, productData, setting);
                }
                catch (Exception ex)
                {
                    WriteLog(StringTable.LocalizedText420() + productId + StringTable.LocalizedText368() + ex.Message);
                    ShowMessageDialog(StringTable.LocalizedText421() + productId + StringTable.LocalizedText422());
                }
            }
            finally
            {
                // Only the last of several overlapping reloads re-enables the buttons.
                if (Interlocked.Decrement(ref reloadCount) == 0)
                {
                    await Dispatcher.InvokeAsync(() => SetButtonsEnabled(true));
                }
            }
        }

        void PrimaryAction_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HandlePrimaryAction();
        }

        /// <summary>
        /// Chooses an action by checking, in order: removal in progress, a running download (stop),
        /// the mode named by the label text, a running update flow (cancel), another product
        /// holding the busy slot, missing torrent, readyToStart, and finally the settings dialog
        /// followed by a fresh download.
        /// </summary>
        private void HandlePrimaryAction()
        {
            if (isRemoving)
                return;

            DiagnosticLog.Log(StringTable.LocalizedText171(), productId);
            SharedState.Current()?.ReSortGameList(productId);
            // A second stop click is ignored until ResetAfterStop runs. Setting readyToStart makes
            // the next click restart without the settings dialog.
            if (IsDownloading)
            {
                if (IsStopRequested)
                    return;

                IsStopRequested = true;
                PrimaryActionBorder.IsEnabled = false;
                Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText173(), false);
                CancelCurrentSession();
                readyToStart = true;
                SetStatusTexts(StringTable.LocalizedText174(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                RefreshButtonsOnUi();
                return;
            }

            // In this label mode, InstallMode 1 products with expired manifest trust, current
            // scatter trust and an incomplete registry step run the scatter removal; every other
            // product goes to LaunchInstaller.
            if (PrimaryActionText.Text == StringTable.LocalizedText176())
            {
                ProductSetting? setting = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId);
                if (productInfo.InstallMode == 1
                    && productData != null
                    && setting != null
                    && ProductInstaller.IsManifestTrustExpired(setting, productData, setting.FileSavePath)
                    && ProductInstaller.IsScatterTrustCurrent(setting, productData, setting.FileSavePath)
                    && !setting.ScatterInstallRegistryCompleted)
                {
                    // The torrent is captured first so the background task uses the value present
                    // at click time.
                    Torrent? currentTorrent = torrent;
                    AsyncExtension.AsyncProcess(async () =>
                        await ProductInstaller.RunScatterRemoveAsync(this, productId, productData, setting, currentTorrent).ConfigureAwait(false));
                    return;
                }

                AsyncExtension.AsyncProcess(LaunchInstaller);
                return;
            }

            if (PrimaryActionText.Text == StringTable.LocalizedText177())
            {
                if (isRemoving)
                    return;

                // The flag is set before the task starts so a double click cannot start a second
                // removal.
                isRemoving = true;
                _ = RemoveGameAsync();
                return;
            }

            if (PrimaryActionText.Text == StringTable.LocalizedText178())
            {
                AppState.ResetSession();
                IsInstalled = false;
                ReloadData();
                return;
            }

            var service = new DownloadService();
            // Cancels the running update flow. Bumping installAttempt keeps the old flow's error
            // handler from touching the UI, and RestoreAfterCancelAsync re-enables the button only
            // once that flow has ended.
            if (IsInstalled)
            {
                IsInstalled = false;
                Interlocked.Increment(ref installAttempt);
                service.PauseDownloads();
                AppState.ResetSession();
                PrimaryActionText.Text = StringTable.LocalizedText175();
                PrimaryActionBorder.IsEnabled = false;
                RefreshButtonsOnUi();
                _ = RestoreAfterCancelAsync();
                return;
            }

            // The global busy slot is taken over only when it is free or already belongs to this
            // product.
            if (AppState.IsBusy)
            {
                string currentProductId = AppState.CurrentProductId;
                if (string.IsNullOrEmpty(currentProductId) || currentProductId == productId)
                {
                    AppState.ResetSession();
                }
                else
                {
                    ShowMessageDialog(StringTable.LocalizedText179());
                    return;
                }
            }

            if (torrent == null)
            {
                if (reloadTask == null)
                    ReloadData();

                if (TryDeferUntilReloaded(HandlePrimaryAction))
                    return;

                ShowMessageDialog(StringTable.LocalizedText159());
                return;
            }

            if (readyToStart)
            {
                readyToStart = false;
                StartInstallFlow();
                return;
            }

            //開啟設定視窗
            AppDialogResult settingsDialogResult;
            // The settings window is picked by install mode; a cancelled dialog stops the action
            // before any download begins.
            if (productInfo.InstallMode == 1)
            {
                if (productData == null)
                {
                    ShowMessageDialog(StringTable.LocalizedText180());
                    return;
                }

                // Takes the larger of the torrent size and the catalog size. Example: a torrent of
                // 5,000,000,000 bytes with SizeInBytes 6,000,000,000 plans 6,000,000,000. If both
                // are zero, HdSpace is used instead.
                long plannedSize = Math.Max(torrent.TotalSize, productData.SizeInBytes);
                if (plannedSize <= 0L)
                {
                    plannedSize = Math.Max(torrent.TotalSize, productInfo.HdSpace);
                }

                DiagnosticLog.Log(StringTable.LocalizedText181(), productId);
                settingsDialogResult = TorrentScatterSettingsWindow.Show(productId, productInfo.ProductFolderName, plannedSize, productData, false);
            }
            else
            {
                DiagnosticLog.Log(StringTable.LocalizedText182(), productId);
                settingsDialogResult = GameSettingsWindow.Show(productId, productInfo.ProductFolderName, torrent.TotalSize, productInfo.HdSpace, false);
            }

            DiagnosticLog.Log(StringTable.LocalizedText183(), $"{productId}{StringTable.LocalizedText184()}{settingsDialogResult}");
            if (settingsDialogResult == AppDialogResult.Cancel)
                return;

            _ = WaitAndBeginDownloadAsync(service);
        }

        /// <summary>
        /// Waits for any earlier update flow and ignores how it ended. ConfigureAwait(true) resumes
        /// on the caller's context, so BeginDownload runs on the UI thread when started from a
        /// click.
        /// </summary>
        private async Task WaitAndBeginDownloadAsync(DownloadService service)
        {
            Task? previousTask = installTask;
            if (previousTask != null)
            {
                try
                {
                    await previousTask.ConfigureAwait(true);
                }
                catch
                {
                }
            }

            BeginDownload(service);
        }

        /// <summary>
        /// Clears manifest trust and stops the web-start service, then takes the per-product
        /// single-instance lock. If the lock is refused, it returns with only the button
        /// re-enabled; the trust is already cleared and installAttempt already advanced.
        /// </summary>
        private void BeginDownload(DownloadService service)
        {
            ProductSetting? setting = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId);
            setting?.ClearManifestSha256Trust();
            if (setting != null)
            {
                try
                {
                    WebStartLauncher.StopService();
                }
                catch (Exception ex)
                {
                    WriteLog(StringTable.LocalizedText172() + productId + StringTable.LocalizedText185() + ex.Message);
                }
            }

            int attempt = Interlocked.Increment(ref installAttempt);
            DiagnosticLog.Log(StringTable.LocalizedText186(), productId);
            if (!SingleInstance.TryAcquire(productId))
            {
                WriteLog(StringTable.LocalizedText187() + productId);
                PrimaryActionBorder.IsEnabled = true;
                return;
            }

            // A pending value lets the bar resume from a known point instead of zero.
            if (PendingProgressValue.HasValue)
            {
                DownloadProgressBar.Value = PendingProgressValue.Value;
                PendingProgressValue = null;
            }
            else
            {
                DownloadProgressBar.Value = 0d;
            }

            StatusText.Text = StringTable.LocalizedText18();
            readyToStart = false;
            IsInstalled = true;
            service.ResumeDownloads();
            PrimaryActionText.Text = StringTable.LocalizedText188();
            PrimaryActionBorder.IsEnabled = true;
            // Claims the global busy slot for this product; other tiles check it before starting
            // their own work.
            AppState.IsBusy = true;
            AppState.CurrentProductId = productId;
            DownloadFiles = new List<DownloadFileInfo>();
            installTask = RunDownloadFlowAsync(service, attempt);
        }

        /// <summary>
        /// Waits for the cancelled update flow to end before re-enabling the primary button, so the
        /// user cannot start a new flow while the old one is still unwinding.
        /// </summary>
        private async Task RestoreAfterCancelAsync()
        {
            Task? previousTask = installTask;
            if (previousTask != null)
            {
                try
                {
                    await previousTask.ConfigureAwait(true);
                }
                catch
                {
                }
            }

            if (Dispatcher.CheckAccess())
            {
                EnablePrimaryActionIfIdle();
            }
            else
            {
                await Dispatcher.InvokeAsync(new Action(EnablePrimaryActionIfIdle));
            }
        }

        /// <summary>
        /// Runs the update flow with the attempt number taken by BeginDownload. Errors are logged
        /// with their inner exception and shown only if this attempt is still current.
        /// </summary>
        private async Task RunDownloadFlowAsync(DownloadService service, int attempt)
        {
            try
            {
                try
                {
                    await ProductInstaller.StartUpdateFlowAsync(this, service, productId, productData, attempt).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    WriteLog(StringTable.LocalizedText418() + ex.Message);
                    if (ex.InnerException != null)
                    {
                        WriteLog(StringTable.LocalizedText419() + ex.InnerException.GetType().Name + StringTable.LocalizedText75() + ex.InnerException.Message);
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        // A newer attempt or a cancel already owns the UI state, so this stale
                        // failure is not shown.
                        if (!IsCurrentInstallAttempt(attempt))
                            return;

                        ShowMessageDialog(StringTable.LocalizedText404() + ex.Message);
                        IsInstalled = false;
                        PrimaryActionText.Text = StringTable.LocalizedText175();
                        AppState.ResetSession();
                    });
                }
            }
            finally
            {
                // The flag is read on the UI thread, then the follow-up BeginDownload is
                // dispatched separately so the current flow's cleanup has finished first.
                bool reinstallRequested = false;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsInstalled)
                    {
                        PrimaryActionBorder.IsEnabled = true;
                    }

                    if (PendingReinstallFlag)
                    {
                        PendingReinstallFlag = false;
                        reinstallRequested = true;
                    }
                });

                if (reinstallRequested)
                {
                    await Dispatcher.InvokeAsync(() => BeginDownload(new DownloadService()));
                }
            }
        }

        /// <summary>
        /// Clears IfSetPath and stops the web-start service. InstallMode 1 products go to the
        /// scatter removal flow; others run their installer executable, which must exist on disk.
        /// </summary>
        internal void LaunchInstaller()
        {
            ProductInfo? info = FindProductInfo();
            if (info == null)
                return;

            productInfo = info;
            ProductSetting setting = GetOrCreateProductSetting(productInfo);
            setting.IfSetPath = false;
            WebStartLauncher.StopService();
            if (info.InstallMode == 1)
            {
                if (productData == null)
                {
                    ShowMessageDialog(StringTable.LocalizedText180());
                    return;
                }

                Torrent? currentTorrent = torrent;
                AsyncExtension.AsyncProcess(async () =>
                    await ProductInstaller.RunScatterRemoveAsync(this, productId, productData, setting, currentTorrent).ConfigureAwait(false));
                return;
            }

            if (string.IsNullOrWhiteSpace(setting.InstallExcuteFilePath) || !File.Exists(setting.InstallExcuteFilePath))
            {
                ShowMessageDialog(StringTable.LocalizedText189() + setting.InstallExcuteFilePath + StringTable.LocalizedText190());
                return;
            }

            string arguments = StringTable.LocalizedText18();
            if (setting.IfAutoInstall)
            {
                // Single quotes in the command template become double quotes, then {0} is filled
                // with the install path. Example: the template /D='{0}' with path C:\Games\X gives
                // /D="C:\Games\X".
                arguments = string.Format(productInfo.InstallCmd.Replace('\'', '"'), setting.InstallPath);
            }

            Process.Start(new ProcessStartInfo(setting.InstallExcuteFilePath, arguments) { UseShellExecute = true });
        }

        /// <summary>
        /// Percent values of 45 and above show white status text; 44 and below show grey.
        /// </summary>
        internal void SetProgressForeground(int percent)
        {
            Action apply = () => StatusText.Foreground = percent > 44
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(140, 140, 140));
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(apply);
                return;
            }

            apply();
        }

        /// <summary>
        /// A blank or whitespace argument leaves its field unchanged, so callers update only the
        /// fields they pass.
        /// </summary>
        internal void SetStatusTexts(string detail, string status = "", string sizeLine = "", string pathLine = "", string action = "")
        {
            Action apply = () =>
            {
                if (!string.IsNullOrWhiteSpace(status))
                {
                    StatusText.Text = status;
                }
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    ProgressDetailText.Text = detail;
                }
                if (!string.IsNullOrWhiteSpace(sizeLine))
                {
                    SizeText.Text = sizeLine;
                }
                if (!string.IsNullOrWhiteSpace(pathLine))
                {
                    PathText.Text = pathLine;
                }
                if (!string.IsNullOrWhiteSpace(action))
                {
                    PrimaryActionText.Text = action;
                }
            };
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(apply);
                return;
            }

            apply();
        }

        /// <summary>
        /// The status text always updates. During an update flow the bar never moves back: with the
        /// bar at 60, a value of 40 changes only the status. A value of 0 also resets the status
        /// colour to grey.
        /// </summary>
        internal void SetProgressValue(int value, string status)
        {
            Action apply = () =>
            {
                StatusText.Text = status;
                if (IsInstalled && value < DownloadProgressBar.Value)
                    return;

                DownloadProgressBar.Value = value;
                if (value == 0)
                {
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(140, 140, 140));
                }
            };
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(apply);
                return;
            }

            apply();
        }

        /// <summary>
        /// Background callers block until the buttons have been refreshed.
        /// </summary>
        internal void RefreshButtonsOnUi()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(RefreshButtons));
                return;
            }

            RefreshButtons();
        }

        void Settings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenSettings();
        }

        void OpenFolder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the save folder through the shell; a missing or blank path gets a message
            // instead.
            string? path = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId)?.FileSavePath;

            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                ShowMessageDialog(StringTable.LocalizedText191());
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowMessageDialog(StringTable.LocalizedText192() + ex.Message);
            }
        }

        /// <summary>
        /// Applies only to InstallMode 1 products with a save path. It returns true, after telling
        /// the user, when the product's executable exists and is running.
        /// </summary>
        private bool BlockIfExecutableRunning()
        {
            if (productInfo.InstallMode != 1 || productData == null)
                return false;

            ProductSetting? setting = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId);
            if (setting == null || string.IsNullOrWhiteSpace(setting.FileSavePath))
                return false;

            string exePath = ScatterGuard.GetExecutablePath(setting.FileSavePath, setting.ExcuteFileName);
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return false;

            if (!ScatterGuard.IsExecutableRunning(exePath))
                return false;

            CustomMessageBox.Show(StringTable.LocalizedText193(), StringTable.LocalizedText194(), false, OwnerWindow);
            return true;
        }

        /// <summary>
        /// Clears the installed flag first so a reload can start a new flow for this product.
        /// </summary>
        internal void ResetAndReload()
        {
            IsInstalled = false;
            ReloadData();
        }

        /// <summary>
        /// A removal that ends in any state other than Idle shows no success notice. isRemoving is
        /// cleared in finally so the primary button works again after a failure.
        /// </summary>
        private async Task RemoveGameAsync()
        {
            try
            {
                try
                {
                    var request = new LaunchRequest { ProductId = productId };
                    request.SetOwnerWindow(OwnerWindow);
                    if (await ScatterUninstallFlow.RunRemovalAsync(request).ConfigureAwait(true) != DownloadState.Idle)
                        return;

                    await Dispatcher.InvokeAsync(new Action(NotifyScatterSuccess));
                }
                catch (Exception ex)
                {
                    WriteLog(StringTable.LocalizedText408() + ex.Message);
                    await Dispatcher.InvokeAsync(() => ShowMessageDialog(StringTable.LocalizedText405() + ex.Message));
                }
            }
            finally
            {
                isRemoving = false;
            }
        }

        void Update_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HandleUpdate();
        }

        /// <summary>
        /// Refuses while any product holds the busy slot, and defers the update until a reload
        /// supplies the torrent.
        /// </summary>
        private void HandleUpdate()
        {
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText195(), StringTable.LocalizedText163(), false, OwnerWindow);
                return;
            }

            if (torrent == null)
            {
                if (reloadTask == null)
                    ReloadData();

                if (TryDeferUntilReloaded(HandleUpdate))
                    return;

                CustomMessageBox.Show(StringTable.LocalizedText159(), StringTable.LocalizedText163(), false, OwnerWindow);
                return;
            }

            _ = RunUpdateAsync();
        }

        /// <summary>
        /// After confirmation, and only if the game is not running, it resolves the service, clears
        /// registry and uninstall entries, removes shortcuts and the install folder, then hands
        /// over to CleanupScatter, which starts a fresh download.
        /// </summary>
        private async Task RunUpdateAsync()
        {
            if (productData == null)
            {
                ShowMessageDialog(StringTable.LocalizedText180());
                return;
            }

            string productName = productData.ProductName ?? StringTable.LocalizedText414();
            if (CustomMessageBox.Show(StringTable.LocalizedText415() + productName + StringTable.LocalizedText416(), StringTable.LocalizedText417(), true, OwnerWindow) != AppDialogResult.OK)
                return;

            if (BlockIfExecutableRunning())
                return;

            SharedState.Current()?.ReSortGameList(productId);
            UpdateBorder.IsEnabled = false;
            try
            {
                try
                {
                    ProductInfo? info = AppState.ProductCatalog?.Products.FirstOrDefault(q => q.ProductId == productId);
                    if (info == null)
                    {
                        ShowMessageDialog(StringTable.LocalizedText197());
                        return;
                    }

                    // ConfigureAwait(false) means the following steps may run off the UI thread,
                    // which is why later UI work goes through the dispatcher.
                    await WebStartLauncher.ResolveProductAsync(
                        new WebStartParaModel(AppState.StartupArguments),
                        new WebStartDataModel() { ServiceCode = info.ServiceCode, ServiceRegion = info.ServiceRegion },
                        false).ConfigureAwait(false);
                    WebStartLauncher.RemoveRegistryValue();
                    ArpRegistryGateway.Unregister(productId);

                    string? savePath = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId)?.FileSavePath;
                    if (!string.IsNullOrWhiteSpace(savePath) && Directory.Exists(savePath))
                    {
                        try
                        {
                            ShortcutManager.RemoveShortcuts(Path.GetFullPath(savePath));
                            await Task.Run(() => ScatterUninstallFlow.DeleteInstallDirectoryAsync(savePath)).ConfigureAwait(false);
                        }
                        catch (IOException ex)
                        {
                            WriteLog(StringTable.LocalizedText406() + ex.Message);
                            await Dispatcher.InvokeAsync(() => ShowMessageDialog(StringTable.LocalizedText202()));
                            return;
                        }
                    }

                    ProductSetting? setting = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId);
                    await Dispatcher.InvokeAsync(() => CleanupScatter(setting));
                }
                catch (Exception ex)
                {
                    WriteLog(StringTable.LocalizedText406() + ex.Message);
                    await Dispatcher.InvokeAsync(() => ShowMessageDialog(StringTable.LocalizedText407() + ex.Message));
                }
            }
            finally
            {
                // Re-enabled on the UI thread whether the update succeeded, failed or stopped
                // early.
                await Dispatcher.InvokeAsync(() => UpdateBorder.IsEnabled = true);
            }
        }

        /// <summary>
        /// Clears the client and trust state and stops the services. If another product holds the
        /// busy slot, it tells the user and reloads instead of starting the download.
        /// </summary>
        private void CleanupScatter(ProductSetting? setting)
        {
            IsInstalled = false;
            setting?.ClearScatterClientState();
            setting?.ClearManifestSha256Trust();
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                WriteLog(StringTable.LocalizedText406() + ex.Message);
            }

            WebStartLauncher.StopServiceFor(productId);
            RefreshButtonsOnUi();
            if (AppState.IsBusy)
            {
                string currentProductId = AppState.CurrentProductId;
                if (!string.IsNullOrEmpty(currentProductId) && currentProductId != productId)
                {
                    CustomMessageBox.Show(StringTable.LocalizedText179(), StringTable.LocalizedText163(), false, OwnerWindow);
                    ReloadData();
                    return;
                }

                AppState.ResetSession();
            }

            _ = WaitAndBeginDownloadAsync(new DownloadService());
        }

        /// <summary>
        /// Opens the settings window for the install mode, after making sure torrent data is
        /// loaded.
        /// </summary>
        private void OpenSettings()
        {
            DiagnosticLog.Log(StringTable.LocalizedText196(), productId);
            if (torrent == null)
            {
                if (reloadTask == null)
                    ReloadData();

                if (TryDeferUntilReloaded(OpenSettings))
                    return;

                ShowMessageDialog(StringTable.LocalizedText159());
                return;
            }

            ProductInfo? info = FindProductInfo();
            if (info == null)
            {
                ShowMessageDialog(StringTable.LocalizedText197());
                return;
            }

            productInfo = info;
            ProductSetting setting = GetOrCreateProductSetting(productInfo);
            // Compared after the window closes; a changed save path triggers a reload so the flow
            // uses the new location.
            string previousPath = setting.FileSavePath;
            if (productInfo.InstallMode == 1)
            {
                if (productData == null)
                {
                    ShowMessageDialog(StringTable.LocalizedText180());
                    return;
                }

                long plannedSize = Math.Max(torrent.TotalSize, productData.SizeInBytes);
                if (plannedSize <= 0L)
                {
                    plannedSize = Math.Max(torrent.TotalSize, productInfo.HdSpace);
                }

                DiagnosticLog.Log(StringTable.LocalizedText198(), productId);
                TorrentScatterSettingsWindow.Show(productId, productInfo.ProductFolderName, plannedSize, productData, true);
            }
            else
            {
                DiagnosticLog.Log(StringTable.LocalizedText199(), productId);
                GameSettingsWindow.Show(productId, productInfo.ProductFolderName, torrent.TotalSize, productInfo.HdSpace, true);
            }

            DiagnosticLog.Log(StringTable.LocalizedText200(), productId);
            if (setting.FileSavePath != previousPath)
            {
                ReloadData();
            }
        }

        /// <summary>
        /// Deletes the install folder, clears client and trust state, stops the services and
        /// reloads. The deleted folder makes RefreshButtons collapse the repair button; on failure
        /// the button is re-enabled and an error is shown.
        /// </summary>
        async void Repair_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText409(), StringTable.LocalizedText163(), false, OwnerWindow);
                return;
            }

            if (CustomMessageBox.Show(StringTable.LocalizedText410(), StringTable.LocalizedText411(), true, OwnerWindow) == AppDialogResult.Cancel)
                return;

            string? savePath = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId)?.FileSavePath;
            if (savePath == null || !Directory.Exists(savePath))
            {
                CustomMessageBox.Show(StringTable.LocalizedText412(), StringTable.LocalizedText163(), false, OwnerWindow);
                return;
            }

            RepairBorder.IsEnabled = false;
            try
            {
                await Task.Run(() => ScatterUninstallFlow.DeleteInstallDirectoryAsync(savePath));
                IsInstalled = false;
                ProductSetting? setting = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId);
                setting?.ClearScatterClientState();
                setting?.ClearManifestSha256Trust();
                try
                {
                    WebStartLauncher.StopService();
                }
                catch (Exception ex)
                {
                    WriteLog(StringTable.LocalizedText205() + ex.Message);
                }

                WebStartLauncher.StopServiceFor(productId);
                RefreshButtonsOnUi();
                ReloadData();
                CustomMessageBox.Show(StringTable.LocalizedText413(), StringTable.LocalizedText163(), false, OwnerWindow);
            }
            catch
            {
                RepairBorder.IsEnabled = true;
                ShowMessageDialog(StringTable.LocalizedText202());
            }
        }

        /// <summary>
        /// Runs the path selection in the background so the click handler returns at once.
        /// </summary>
        void SelectGamePath_Click(object sender, RoutedEventArgs e)
        {
            AsyncExtension.AsyncProcess(CheckServiceAsync);
        }

        /// <summary>
        /// Leaves the button disabled while an update flow is running.
        /// </summary>
        private void EnablePrimaryActionIfIdle()
        {
            if (!IsInstalled)
            {
                PrimaryActionBorder.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike RefreshMetadataText, this also writes when the entry is missing, filling the date
        /// with a fixed text.
        /// </summary>
        private void RefreshTitleTexts()
        {
            ProductTitleText.Text = VersionCatalog.BuildDisplayName(productId, productData);
            PublishDateText.Text = productData?.GetPublishDateDisplay() ?? StringTable.LocalizedText18();
        }

        /// <summary>
        /// Installed InstallMode 1 products with an existing folder show Open Folder and, when
        /// versions differ, Update. Example: installed 1.2 against current 1.2 hides Update, and a
        /// blank installed version also counts as latest. Every other case shows Repair only when
        /// the save folder exists.
        /// </summary>
        private void RefreshButtons()
        {
            ProductSetting? setting = AppState.Config.Products.FirstOrDefault(q => q.ProductID == productId);
            bool folderExists = setting?.FileSavePath != null && Directory.Exists(setting.FileSavePath);
            UpdateBorder.Visibility = Visibility.Collapsed;
            OpenFolderBorder.Visibility = Visibility.Collapsed;
            if (productInfo.InstallMode == 1
                && productData != null
                && setting != null
                && folderExists
                && setting.ScatterInstallRegistryCompleted)
            {
                OpenFolderBorder.Visibility = Visibility.Visible;
                // Prefers the installed catalog version and falls back to the trusted download
                // version.
                string installedVersion = string.IsNullOrWhiteSpace(setting.ScatterInstalledCatalogVersion)
                    ? setting.ScatterDownloadTrustedVersion ?? StringTable.LocalizedText18()
                    : setting.ScatterInstalledCatalogVersion;
                string currentVersion = VersionCatalog.ResolveVersion(productId, productData);
                bool isLatest = string.IsNullOrWhiteSpace(installedVersion)
                    || string.Equals(installedVersion, currentVersion, StringComparison.OrdinalIgnoreCase);

                RepairBorder.Visibility = Visibility.Collapsed;
                UpdateBorder.Visibility = isLatest
                    ? Visibility.Collapsed
                    : Visibility.Visible;

                if (!isLatest)
                {
                    UpdateBorder.IsEnabled = true;
                }

                return;
            }

            RepairBorder.Visibility = folderExists ? Visibility.Visible : Visibility.Collapsed;
            if (folderExists)
            {
                RepairBorder.IsEnabled = true;
            }
        }

        private void NotifyScatterSuccess()
        {
            ScatterSuccessNotifier.NotifySuccess(productId);
        }

        /// <summary>
        /// Resolves the product's web-start service, then lets the user choose and register the
        /// executable path through SelectPath. Errors are logged with their stack trace and shown
        /// as a generic message.
        /// </summary>
        private async void CheckServiceAsync()
        {
            ProductInfo? info = AppState.ProductCatalog?.Products?.FirstOrDefault(q => q.ProductId == productId);
            if (info == null)
            {
                ShowMessageDialog(StringTable.LocalizedText399());
                return;
            }

            try
            {
                await WebStartLauncher.ResolveProductAsync(
                    new WebStartParaModel(AppState.StartupArguments),
                    new WebStartDataModel() { ServiceCode = info.ServiceCode, ServiceRegion = info.ServiceRegion },
                    false);
                if (WebStartLauncher.SelectAndRegisterPath(info.ServiceCode, info.ServiceRegion, SelectPath))
                {
                    ShowMessageDialog(StringTable.LocalizedText400());
                }
            }
            catch (Exception ex)
            {
                WriteLog(StringTable.LocalizedText401() + ex.Message + StringTable.LocalizedText5() + ex.StackTrace);
                CustomMessageBox.Show(StringTable.LocalizedText402(), StringTable.LocalizedText163(), false, OwnerWindow);
            }
        }

        /// <summary>
        /// Called from the path selection flow, which may run off the UI thread, so the dialog
        /// that picks the executable is always opened through the dispatcher.
        /// </summary>
        private string SelectPath(string path, string title)
        {
            return Dispatcher.Invoke(() => FileDialogs.SelectExecutable(Window.GetWindow(this), path, title));
        }
    }
}
