/*
 * Checks, downloads, size-checks and registers one product's files for a UCGameItem, using the
 * product's torrent metadata as the list of expected files and sizes. StartInstallFlowAsync
 * reconciles the trust and registry flags kept in ProductSetting, compares the files on disk with
 * the torrent, and only sets the item's status texts. StartUpdateFlowAsync fills the item's
 * DownloadFiles list, runs a bulk resume pass, downloads the remaining files in parallel through a
 * DownloadProgressTracker, checks sizes on disk, then calls RunTorrentInstallAsync. That call
 * loads an install plan from FileVerifier's manifest check and applies it; for installMode 1 this
 * can end in RunScatterRemoveAsync, which writes the removal bundle and registry entries. Trust
 * changes are usually followed by WebStartLauncher.StopService, with failures only logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BencodeNET.Torrents;
using Core;
using CalreZa.Dialogs;
using CalreZa.Models;
using CalreZa.UC;
using CalreZa.Utility;
using DORROLIX.Shared.ScatterRemove;
using Localization;

namespace App {
    /// <summary>
    /// Stateless helpers; all state lives in ProductSetting, the UCGameItem, AppState and, during
    /// one update run, a DownloadProgressTracker instance.
    /// </summary>
    internal static class ProductInstaller
    {
        /// <summary>
        /// Retries after a transient failure or an incomplete, non-Downloaded result, counted per
        /// file across restarts. With the backoff below, attempts 1 to 5 wait 1, 2, 4, 8 and 16
        /// seconds.
        /// </summary>
        private const int MaxRetryAttempts = 5;
        /// <summary>
        /// Retries when the disk is reported full. This count starts again at zero each time the
        /// outer retry loop restarts a file.
        /// </summary>
        private const int MaxDiskRetryAttempts = 8;

        /// <summary>
        /// Picks the installed-state label only when all three hold: installMode 1, an existing
        /// save folder, and a completed scatter registry registration. Any other case, including a
        /// null setting, gets the not-installed label.
        /// </summary>
        private static string GetInstallStateText(int installMode, ProductSetting productSetting)
        {
            if (installMode != 1)
                return StringTable.LocalizedText176();
            if (productSetting == null || string.IsNullOrWhiteSpace(productSetting.FileSavePath) || !Directory.Exists(productSetting.FileSavePath))
                return StringTable.LocalizedText176();
            return productSetting.ScatterInstallRegistryCompleted ? StringTable.LocalizedText177() : StringTable.LocalizedText176();
        }

        /// <summary>
        /// For a product whose mode is not 1 but still carries scatter client state, clears that
        /// state and stops the service. It returns true only when it cleared something; a failed
        /// StopService is logged and does not change the result.
        /// </summary>
        private static bool ClearScatterStateIfNotScatter(int installMode, ProductSetting setting, string productId)
        {
            if (installMode == 1 || !setting.HasScatterClientState())
                return false;
            setting.ClearScatterClientState();
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText27() + productId + StringTable.LocalizedText6() + ex.Message, false);
            }
            Logger.Log(StringTable.LocalizedText27() + productId + StringTable.LocalizedText28(), false);
            return true;
        }

        /// <summary>
        /// Returns the same label whatever the arguments are; the parameters are not read.
        /// </summary>
        private static string GetIdleStateText(int installMode, ProductSetting productSetting)
        {
            return StringTable.LocalizedText175();
        }

        /// <summary>
        /// True only when the product has manifest files and the setting does not report active
        /// SHA-256 trust for this folder. Products without manifest files are never stale.
        /// </summary>
        internal static bool IsManifestTrustStale(ProductData data, ProductSetting setting, string savePath)
        {
            if (!FileVerifier.HasManifestFiles(data))
                return false;
            return !setting.IsManifestSha256TrustActive(data, savePath);
        }

        /// <summary>
        /// True when manifest files exist but the stored trust record fails IsManifestTrustValid,
        /// for example because it was made for another version or folder.
        /// </summary>
        internal static bool IsManifestTrustRevoked(string productId, ProductData data, ProductSetting setting, string savePath)
        {
            if (!FileVerifier.HasManifestFiles(data))
                return false;
            return !IsManifestTrustValid(setting, data, savePath, productId);
        }

        /// <summary>
        /// With no verified version stored there is nothing to compare, so this reports no change.
        /// Otherwise the stored version is compared case-insensitively with the one VersionCatalog
        /// resolves now.
        /// </summary>
        private static bool IsManifestVersionChanged(ProductSetting setting, string productId, ProductData data)
        {
            if (string.IsNullOrWhiteSpace(setting.ManifestSha256VerifiedVersion))
                return false;
            string expectedVersion = VersionCatalog.ResolveVersion(productId, data);
            return !string.Equals(setting.ManifestSha256VerifiedVersion, expectedVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trust holds only when the stored version and path are both set, the version matches the
        /// resolved one, and both paths resolve to the same full path. For example, "D:\Games\.\X"
        /// and "d:\games\x" match after normalization and case folding.
        /// </summary>
        private static bool IsManifestTrustValid(ProductSetting setting, ProductData data, string savePath, string productId)
        {
            if (string.IsNullOrWhiteSpace(setting.ManifestSha256VerifiedVersion) || string.IsNullOrWhiteSpace(setting.ManifestSha256VerifiedPath))
                return false;
            string expectedVersion = VersionCatalog.ResolveVersion(productId, data);
            if (!string.Equals(setting.ManifestSha256VerifiedVersion, expectedVersion, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrWhiteSpace(savePath))
                return false;
            return string.Equals(Path.GetFullPath(savePath), Path.GetFullPath(setting.ManifestSha256VerifiedPath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same test as IsManifestTrustUntrusted, with the product id taken from the setting
        /// itself.
        /// </summary>
        internal static bool IsManifestTrustExpired(ProductSetting setting, ProductData data, string savePath)
        {
            return IsManifestTrustUntrusted(setting, data, savePath, setting?.ProductID ?? StringTable.LocalizedText18());
        }

        /// <summary>
        /// Negation of IsManifestTrustRevoked: it returns true when the product has no manifest
        /// files or when the stored manifest trust is valid for this version and folder.
        /// </summary>
        internal static bool IsManifestTrustUntrusted(ProductSetting setting, ProductData data, string savePath, string productId)
        {
            return !IsManifestTrustRevoked(productId, data, setting, savePath);
        }

        /// <summary>
        /// Drops the scatter download trust only when both hold: the download trust still matches
        /// this version and folder, and the manifest trust has been revoked. The manifest trust
        /// record is left as it is.
        /// </summary>
        private static void ClearDownloadTrustIfManifestRevoked(ProductSetting setting, ProductData data, string savePath, string productId)
        {
            if (!IsScatterDownloadTrusted(setting, data, savePath, productId))
                return;
            if (!IsManifestTrustRevoked(productId, data, setting, savePath))
                return;
            setting.ClearScatterDownloadTrust();
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText203() + ex.Message, false);
            }
        }

        /// <summary>
        /// Shows the download-needed state with the torrent's file count and size, or with fallback
        /// texts when the torrent cannot be fetched. It returns true on every path, so the caller's
        /// check always ends the install flow.
        /// </summary>
        private static async Task<bool> ShowDownloadRequiredAsync(UCGameItem item, DownloadService service, string productId, ProductData data, ProductSetting setting, int installMode)
        {
            Torrent torrent = null;
            try
            {
                // A failed torrent fetch is logged and the method continues, so the UI still moves
                // to the download-needed state without torrent details.
                torrent = await service.DownloadTorrentAsync(data.BaseUrl + StringTable.LocalizedText321() + data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323(), data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText448() + productId + StringTable.LocalizedText480() + ex.Message, false);
            }
            // The fetch can take a while; if the item started installing or downloading meanwhile,
            // its status is left alone.
            if (IsItemBusy(item, productId))
                return true;
            bool registryCompleted = setting.ScatterInstallRegistryCompleted;
            item.SetProgressForeground(0);
            if (torrent != null)
            {
                // Total size in GB, formatted with a format string from the string table, followed
                // by a unit suffix.
                string size = ((float)Utilities.ConvertToGB(torrent.TotalSize)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
                item.SetStatusTexts(StringTable.LocalizedText204(), StringTable.LocalizedText18(), StringTable.LocalizedText433() + torrent.Files.Count, StringTable.LocalizedText460() + size, registryCompleted ? StringTable.LocalizedText177() : GetIdleStateText(installMode, setting));
                item.SetTorrent(torrent);
            }
            else
                item.SetStatusTexts(StringTable.LocalizedText204(), StringTable.LocalizedText18(), StringTable.LocalizedText481(), StringTable.LocalizedText482(), registryCompleted ? StringTable.LocalizedText177() : GetIdleStateText(installMode, setting));
            item.SetProgressValue(0, StringTable.LocalizedText18());
            item.RefreshButtonsOnUi();
            return true;
        }

        /// <summary>
        /// Guards against torrent or manifest paths that escape the save folder, such as "..\x"
        /// segments or rooted paths. Path.Combine returns a rooted second argument as it is, so a
        /// rooted path outside the base fails the prefix test.
        /// </summary>
        private static bool IsPathInside(string basePath, string relativePath)
        {
            // Combining with "." and resolving gives a normalized root; a null base becomes "" and
            // resolves against the process's current directory.
            string root = Path.GetFullPath(Path.Combine(basePath ?? string.Empty, "."));
            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath ?? string.Empty));
            // The trailing separator keeps a sibling from passing: with root "C:\Games\A", the
            // path "C:\Games\AB\f" does not start with "C:\Games\A\". An empty relative path
            // resolves to the root itself and fails unless the root already ends in a separator.
            string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats the item as busy when it is installed, downloading, or when the app-wide busy
        /// flag is set for this same product id. Because &amp;&amp; binds tighter than ||, the
        /// product id check applies only to the busy flag.
        /// </summary>
        private static bool IsItemBusy(UCGameItem item, string productId)
        {
            bool Check() => item.IsInstalled || item.IsDownloading || AppState.IsBusy && string.Equals(AppState.CurrentProductId, productId, StringComparison.Ordinal);
            // The flows call this after ConfigureAwait(false) awaits, so it usually runs off the
            // UI thread and has to marshal the read through the item's Dispatcher.
            if (item.Dispatcher.CheckAccess())
                return Check();
            return item.Dispatcher.Invoke<bool>(Check);
        }

        /// <summary>
        /// Reads what is on disk and sets the item's status, progress and torrent without
        /// downloading anything. Every await is followed by an IsItemBusy check, so a result is
        /// dropped when the user started an install or download in the meantime.
        /// </summary>
        public static async Task StartInstallFlowAsync(UCGameItem item, DownloadService service, string productId, ProductData data, ProductSetting setting)
        {
            if (IsItemBusy(item, productId))
                return;
            item.SetStatusTexts(StringTable.LocalizedText454(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
            // The save path is read once; the trust checks, the file listing and the size
            // comparison all use this value.
            string savePath = setting.FileSavePath;
            ProductInfo product = AppState.ProductCatalog?.Products?.FirstOrDefault(x => string.Equals(x.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            // The item's own ProductInfo wins when it describes this product; otherwise the
            // catalog entry is used, and 0 when neither is found.
            int installMode = string.Equals(item.ProductInfo.ProductId, productId, StringComparison.OrdinalIgnoreCase) ? item.ProductInfo.InstallMode : product?.InstallMode ?? 0;
            ClearScatterStateIfNotScatter(installMode, setting, productId);
            // Captured before ReconcileManifestTrust runs, because that call may clear the stored
            // verified version, after which IsManifestVersionChanged would report no change.
            bool manifestVersionChanged = installMode == 1 && IsManifestVersionChanged(setting, productId, data);
            string expectedVersion = VersionCatalog.ResolveVersion(productId, data);
            Logger.Log(StringTable.LocalizedText448() + productId + StringTable.LocalizedText455() + (setting.ManifestSha256VerifiedVersion ?? StringTable.LocalizedText18()) + StringTable.LocalizedText456() + expectedVersion + StringTable.LocalizedText457() + manifestVersionChanged + StringTable.LocalizedText458() + VersionCatalog.HasOverride(productId), false);
            // Must run before the mode-1 checks below, which read the manifest trust record it may
            // clear.
            ReconcileManifestTrust(setting, data, savePath, productId);
            // installMode 1 has three early exits: a changed manifest version, trusted downloaded
            // files, and a completed registry install. Each one shows a final state and returns
            // before the disk scan below.
            if (installMode == 1)
            {
                // Trust reconciliation runs first so the IsScatterDownloadTrusted tests below see
                // only records that still match this folder and version.
                ReconcileScatterDownloadTrust(setting, data, savePath, productId);
                ClearDownloadTrustIfManifestRevoked(setting, data, savePath, productId);
                if (manifestVersionChanged && await ShowDownloadRequiredAsync(item, service, productId, data, setting, installMode).ConfigureAwait(false))
                    return;
                // With download trust still valid, the torrent alone gives the status and the disk
                // is not scanned. IsManifestTrustUntrusted is true here when there are no manifest
                // files or the manifest trust matches.
                if (IsScatterDownloadTrusted(setting, data, savePath, productId) && IsManifestTrustUntrusted(setting, data, savePath, productId))
                {
                    Torrent trustedTorrent = await service.DownloadTorrentAsync(data.BaseUrl + StringTable.LocalizedText321() + data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323(), data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323()).ConfigureAwait(false);
                    if (IsItemBusy(item, productId))
                        return;
                    // installMode is already 1 inside this block, so only the registry version
                    // comparison decides the mismatch.
                    bool versionMismatch = installMode == 1 && HasScatterInstallVersionMismatch(setting, data, productId);
                    string size = ((float)Utilities.ConvertToGB(trustedTorrent.TotalSize)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
                    string versionState = setting.ScatterInstallRegistryCompleted ? StringTable.LocalizedText446() : StringTable.LocalizedText459();
                    // A version mismatch shows an empty bar and the download-needed texts.
                    // Otherwise the bar is full and the count reads like "340" + separator + "340"
                    // for a 340-file torrent.
                    item.SetProgressForeground(versionMismatch ? 0 : 100);
                    string countText = versionMismatch
                        ? StringTable.LocalizedText433() + trustedTorrent.Files.Count
                        : trustedTorrent.Files.Count + StringTable.LocalizedText54() + trustedTorrent.Files.Count;
                    item.SetStatusTexts(ResolveStatusText(installMode, setting, data, productId, versionState), StringTable.LocalizedText18(), countText, versionMismatch ? StringTable.LocalizedText460() + size : size + StringTable.LocalizedText54() + size, GetInstallStateText(installMode, setting));
                    item.SetProgressValue(versionMismatch ? 0 : 100, StringTable.LocalizedText18());
                    item.SetTorrent(trustedTorrent);
                    item.RefreshButtonsOnUi();
                    return;
                }
                // Shows the fully installed state when the registry install is complete, matches
                // the current version, the manifest version is unchanged, the folder exists and
                // the manifest trust holds.
                if (setting.ScatterInstallRegistryCompleted && !HasScatterInstallVersionMismatch(setting, data, productId) && !manifestVersionChanged && !string.IsNullOrWhiteSpace(savePath) && Directory.Exists(savePath) && IsManifestTrustUntrusted(setting, data, savePath, productId))
                {
                    Torrent installedTorrent = await service.DownloadTorrentAsync(data.BaseUrl + StringTable.LocalizedText321() + data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323(), data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323()).ConfigureAwait(false);
                    if (IsItemBusy(item, productId))
                        return;
                    string size = ((float)Utilities.ConvertToGB(installedTorrent.TotalSize)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
                    int fileCount = installedTorrent.Files.Count;
                    item.SetProgressForeground(100);
                    item.SetStatusTexts(StringTable.LocalizedText446(), StringTable.LocalizedText18(), fileCount + StringTable.LocalizedText54() + fileCount, size + StringTable.LocalizedText54() + size, StringTable.LocalizedText177());
                    item.SetProgressValue(100, StringTable.LocalizedText18());
                    item.SetTorrent(installedTorrent);
                    item.RefreshButtonsOnUi();
                    return;
                }
            }
            // The file listing is done on the thread pool before the torrent is fetched. A null
            // result means there is no usable cache, which leads to the download-needed branch
            // below.
            TempFileInfo cachedFiles = await Task.Run(() => service.ListFiles(productId, savePath, false)).ConfigureAwait(false);
            Torrent torrent = await service.DownloadTorrentAsync(data.BaseUrl + StringTable.LocalizedText321() + data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323(), data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323()).ConfigureAwait(false);
            if (IsItemBusy(item, productId))
                return;
            MultiFileInfoList files = torrent.Files;
            int completedCount = 0;
            long completedBytes = 0;
            // Used as the divisor for the percentage below.
            long totalSize = torrent.TotalSize;
            string totalText = ((float)Utilities.ConvertToGB(totalSize)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
            string completedText = StringTable.LocalizedText461();
            string count = StringTable.LocalizedText18();
            int percent = 0;
            if (cachedFiles != null)
            {
                List<FileInfo> oversizedFiles = new List<FileInfo>();
                bool allComplete = true;
                // With the integrity option on and manifest entries present, FileVerifier's scan
                // replaces the size-only loop for installMode 1.
                if (installMode == 1 && AppState.Config.EnableTorrentManifestIntegrityCheck && data.Files != null && data.Files.Count > 0)
                {
                    (completedCount, completedBytes, allComplete, oversizedFiles) = FileVerifier.ScanTorrentFiles(files, cachedFiles, savePath, data, installMode);
                }
                else
                {
                    // Compares each torrent file with the cached file at the same full path,
                    // ignoring case. The search is linear over the cached list for every torrent
                    // file.
                    foreach (MultiFileInfo file in files)
                    {
                        string fullPath = Path.GetFullPath(Path.Combine(savePath, TorrentPathHelper.GetFullPath(file)));
                        FileInfo existing = cachedFiles.FileList.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.FullName), fullPath, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            // A file larger than the torrent entry counts as complete in mode 1
                            // using the torrent size, so 120 bytes against a 100-byte entry adds
                            // 100 and never pushes the total past the torrent size. In other modes
                            // such a file is queued for deletion. A missing or shorter file clears
                            // allComplete, and a shorter file still adds its partial bytes.
                            if (installMode == 1 && existing.Length > file.FileSize)
                            {
                                completedCount++;
                                completedBytes += file.FileSize;
                            }
                            else if (existing.Length > file.FileSize)
                                oversizedFiles.Add(existing);
                            else if (existing.Length == file.FileSize)
                            {
                                completedBytes += existing.Length;
                                completedCount++;
                            }
                            else
                            {
                                allComplete = false;
                                completedBytes += existing.Length;
                            }
                        }
                        else
                            allComplete = false;
                    }
                }
                // The count reads completed + separator + total, for example "12" + separator +
                // "40".
                count = completedCount + StringTable.LocalizedText54() + files.Count;
                // The percentage is truncated: 3.49 GB done of 7 GB is 49.857…, shown as 49.
                percent = (int)((float)completedBytes / totalSize * 100f);
                completedText = ((float)Utilities.ConvertToGB(completedBytes)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
                // The non-short-circuit | binds tighter than &&, so this reads installMode == 1 &&
                // (mismatch | manifestVersionChanged) and both checks always run.
                if (installMode == 1 && HasScatterInstallVersionMismatch(setting, data, productId) | manifestVersionChanged)
                {
                    count = StringTable.LocalizedText433() + files.Count;
                    percent = 0;
                    completedText = StringTable.LocalizedText462();
                }
                if (IsItemBusy(item, productId))
                    return;
                item.SetProgressForeground(percent);
                if (IsItemBusy(item, productId))
                    return;
                // Oversized files are listed in a dialog and deleted once that call returns; the
                // status then shows the partial progress so a new download can fetch them again.
                if (oversizedFiles.Count > 0)
                {
                    item.ShowMessageDialog(StringTable.LocalizedText463() + Environment.NewLine + string.Join(Environment.NewLine, oversizedFiles.Select(x => x.Name)));
                    if (IsItemBusy(item, productId))
                        return;
                    // File.Delete is called on each listed path with no catch around it.
                    oversizedFiles.ForEach(x => File.Delete(x.FullName));
                    item.SetStatusTexts(ResolveStatusText(installMode, setting, data, productId, StringTable.LocalizedText440() + percent + StringTable.LocalizedText441()), StringTable.LocalizedText18(), count, completedText + StringTable.LocalizedText54() + totalText, GetIdleStateText(installMode, setting));
                }
                else if (!allComplete)
                {
                    if (IsItemBusy(item, productId))
                        return;
                    item.SetStatusTexts(ResolveStatusText(installMode, setting, data, productId, StringTable.LocalizedText440() + percent + StringTable.LocalizedText441()), StringTable.LocalizedText18(), count, completedText + StringTable.LocalizedText54() + totalText, GetIdleStateText(installMode, setting));
                }
                else
                {
                    if (IsItemBusy(item, productId))
                        return;
                    item.SetTorrent(torrent);
                    // Everything is on disk, but for mode 1 the manifest trust is revoked, so the
                    // item is moved to the full state and handed to StartDownloadTaskAsync with an
                    // immediate manifest check instead of just showing a status.
                    if (installMode == 1 && !manifestVersionChanged && IsManifestTrustRevoked(productId, data, setting, savePath))
                    {
                        SharedState.Current()?.ReSortGameList(productId);
                        item.SetProgressForeground(100);
                        item.SetProgressValue(100, StringTable.LocalizedText18());
                        item.RefreshButtonsOnUi();
                        string sizeText = totalText + StringTable.LocalizedText54() + totalText;
                        // The flow ends here; the shared progress, torrent and refresh steps at
                        // the end are skipped because the download task owns the item from now on.
                        await item.StartDownloadTaskAsync(setting, data, torrent, files.Count, sizeText, count, ManifestCheckMode.Immediate).ConfigureAwait(false);
                        return;
                    }
                    // Same precedence as above. A mismatch shows completed of total; otherwise
                    // total of total.
                    bool versionMismatch = installMode == 1 && HasScatterInstallVersionMismatch(setting, data, productId) | manifestVersionChanged;
                    item.SetStatusTexts(ResolveStatusText(installMode, setting, data, productId, StringTable.LocalizedText459()), StringTable.LocalizedText18(), count, versionMismatch ? completedText + StringTable.LocalizedText54() + totalText : totalText + StringTable.LocalizedText54() + totalText, GetInstallStateText(installMode, setting));
                }
            }
            else
            {
                // No cache listing: the item shows the download-needed texts with the torrent's
                // file count and total size, and the progress stays at 0.
                if (IsItemBusy(item, productId))
                    return;
                item.SetStatusTexts(ResolveStatusText(installMode, setting, data, productId, StringTable.LocalizedText464()), StringTable.LocalizedText18(), StringTable.LocalizedText433() + files.Count, StringTable.LocalizedText460() + totalText, GetIdleStateText(installMode, setting));
            }
            // These final steps run for every branch that did not return early.
            if (IsItemBusy(item, productId))
                return;
            item.SetProgressValue(percent, StringTable.LocalizedText18());
            item.SetTorrent(torrent);
            item.RefreshButtonsOnUi();
        }

        /// <summary>
        /// Downloads every missing or partial torrent file into the save folder and then installs.
        /// The tracker ties the run to installAttempt: once IsCurrent turns false the method
        /// returns without touching state, while a current attempt that fails resets the session
        /// and the item.
        /// </summary>
        public static async Task StartUpdateFlowAsync(UCGameItem item, DownloadService service, string productId, ProductData data, int installAttempt)
        {
            // One tracker per run. It holds the counters, locks and semaphores that all parallel
            // file downloads share.
            DownloadProgressTracker tracker = new DownloadProgressTracker
            {
                Item = item,
                InstallAttempt = installAttempt,
                ProductId = productId,
                Service = service,
                Data = data
            };
            // Without a stored setting nothing can be downloaded; only a run that is still current
            // clears the installed flag and the session.
            ProductSetting setting = AppState.Config.Products.FirstOrDefault(x => x.ProductID == productId);
            if (setting == null)
            {
                if (tracker.IsCurrent())
                {
                    item.IsInstalled = false;
                    AppState.ResetSession();
                }
                return;
            }
            // Checked again before the first UI change so a superseded attempt leaves the item
            // alone.
            if (!tracker.IsCurrent())
                return;
            item.SetStatusTexts(StringTable.LocalizedText465(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
            Torrent torrent = await service.DownloadTorrentAsync(data.BaseUrl + StringTable.LocalizedText321() + data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323(), data.ProductId + StringTable.LocalizedText322() + data.Version + StringTable.LocalizedText323()).ConfigureAwait(false);
            // IsInstalled false after the fetch means the user stopped the run, so the session is
            // reset and the item shows the stopped state.
            if (!tracker.IsCurrent() || !item.IsInstalled)
            {
                if (tracker.IsCurrent())
                {
                    AppState.ResetSession();
                    item.SetStatusTexts(StringTable.LocalizedText466(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                    item.RefreshButtonsOnUi();
                }
                return;
            }
            item.SetTorrent(torrent);
            MultiFileInfoList files = torrent.Files;
            item.SetStatusTexts(StringTable.LocalizedText454(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
            // The cache check gets the torrent's info hash, and this call runs synchronously on
            // the current thread.
            TempFileInfo cachedFiles = service.ValidateCachedFile(productId, setting.FileSavePath, torrent.OriginalInfoHash, true);
            if (!tracker.IsCurrent() || !item.IsInstalled)
            {
                if (tracker.IsCurrent())
                {
                    AppState.ResetSession();
                    item.SetStatusTexts(StringTable.LocalizedText466(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                    item.RefreshButtonsOnUi();
                }
                return;
            }
            item.SetStatusTexts(StringTable.LocalizedText467(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
            // The download base URL is BaseUrl + SubPath, while the torrent itself is fetched from
            // BaseUrl with a different path.
            string baseUrl = data.BaseUrl + data.SubPath;
            tracker.TotalBytes = torrent.TotalSize;
            // The item's own list is cleared and refilled in place, so the item and this run share
            // the same DownloadFileInfo objects.
            List<DownloadFileInfo> downloadFiles = item.DownloadFiles;
            downloadFiles.Clear();
            ProductInfo product = AppState.ProductCatalog?.Products?.FirstOrDefault(x => string.Equals(x.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            int installMode = string.Equals(item.ProductInfo.ProductId, productId, StringComparison.OrdinalIgnoreCase) ? item.ProductInfo.InstallMode : product?.InstallMode ?? 0;
            // With cached files, partial sizes are carried over so downloads can resume; otherwise
            // every entry starts at zero.
            if (cachedFiles != null && cachedFiles.FileList.Count > 0)
            {
                int processed = 0;
                foreach (MultiFileInfo file in files)
                {
                    long completedSize = 0;
                    bool completed = false;
                    string relativePath = TorrentPathHelper.GetFullPath(file);
                    // Entries whose path would land outside the save folder are skipped entirely:
                    // they are not downloaded and they are not in the list.
                    if (!IsPathInside(setting.FileSavePath, relativePath))
                        continue;
                    string fullPath = Path.GetFullPath(Path.Combine(setting.FileSavePath, relativePath));
                    FileInfo existing = cachedFiles.FileList.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.FullName), fullPath, StringComparison.OrdinalIgnoreCase));
                    // Outside installMode 1 the check after the download wants the exact size, so a
                    // larger file is deleted and downloaded again, as the install flow does.
                    if (existing != null && installMode != 1 && existing.Length > file.FileSize)
                        existing.Delete();
                    else if (existing != null)
                    {
                        // In mode 1 a file at least as large as the entry is complete, and
                        // CompletedFileSize keeps the real length, so the starting byte count can
                        // exceed the torrent size.
                        if (existing.Length >= file.FileSize)
                            completed = true;
                        completedSize = existing.Length;
                    }
                    // FileSavePath is built with Path.Combine and not normalized, while the lookup
                    // above used the normalized full path.
                    downloadFiles.Add(new DownloadFileInfo
                    {
                        FileName = relativePath,
                        FileSize = file.FileSize,
                        CompletedFileSize = completedSize,
                        FileUrl = TorrentPathHelper.BuildUrlPath(baseUrl, file),
                        FileSavePath = Path.Combine(setting.FileSavePath, relativePath),
                        Completed = completed
                    });
                    processed++;
                    // The status updates every 25 files and once at the end; 60 files give updates
                    // at 25, 50 and 60.
                    if (tracker.IsCurrent() && (processed % 25 == 0 || processed == files.Count))
                        item.SetStatusTexts(StringTable.LocalizedText467() + processed + StringTable.LocalizedText54() + files.Count, StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
                }
            }
            else
            {
                foreach (MultiFileInfo file in files)
                {
                    string relativePath = TorrentPathHelper.GetFullPath(file);
                    if (!IsPathInside(setting.FileSavePath, relativePath))
                        continue;
                    downloadFiles.Add(new DownloadFileInfo
                    {
                        FileName = relativePath,
                        FileSize = file.FileSize,
                        CompletedFileSize = 0L,
                        FileUrl = TorrentPathHelper.BuildUrlPath(baseUrl, file),
                        FileSavePath = Path.Combine(setting.FileSavePath, relativePath)
                    });
                }
            }
            // Lets FileVerifier set Completed on entries based on the manifest, which changes the
            // starting counts and the pending list below.
            if (installMode == 1 && AppState.Config.EnableTorrentManifestIntegrityCheck)
                FileVerifier.MarkCompletedDownloads(data, downloadFiles);
            item.SetStatusTexts(StringTable.LocalizedText468(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
            // A positive configured value is clamped to 1 to 64, so 100 becomes 64. Zero or a
            // negative value falls back to 12 parallel files for mode 1 and 5 otherwise.
            int maxConcurrent = AppState.Config.MaxConcurrentFileDownloads;
            int concurrency = maxConcurrent > 0 ? Math.Clamp(maxConcurrent, 1, 64) : installMode == 1 ? 12 : 5;
            tracker.Percent = 0;
            // Progress starts from bytes already on disk: 2 GB cached of 8 GB makes the first
            // report show at least 25%.
            tracker.DownloadedBytes = downloadFiles.Sum(x => x.CompletedFileSize);
            // Starting at 1 byte/s keeps the remaining-time division defined before the first
            // one-second speed sample.
            tracker.BytesPerSecond = 1f;
            tracker.SpeedMb = 0f;
            tracker.LastTickSeconds = 0f;
            tracker.ElapsedSeconds = 0d;
            tracker.BytesSinceTick = 0;
            tracker.CompletedCount = downloadFiles.Count(x => x.Completed);
            tracker.SuppressForeground = false;
            tracker.RemainingText = StringTable.LocalizedText18();
            tracker.TotalSizeText = ((float)Utilities.ConvertToGB(tracker.TotalBytes)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
            tracker.DownloadedText = StringTable.LocalizedText18();
            // Kept as text for the status line and parsed back to an int when the download
            // finishes.
            tracker.TotalCountText = torrent.Files.Count().ToString();
            // Fresh lock objects for each run; all tasks of this run share them through the
            // tracker.
            tracker.ProgressLock = new object();
            tracker.StopLock = new object();
            tracker.Stopped = false;
            tracker.StopReason = 0;
            tracker.LastUiTick = 0L;
            // A bulk resume pass over every unfinished file runs before the timed download. Any
            // failure reported here aborts the whole update with the list of failed URLs.
            string failureReport = await RetryFailedFilesAsync(data.ProductName, downloadFiles, item, installAttempt).ConfigureAwait(false);
            if (!tracker.IsCurrent())
                return;
            if (!string.IsNullOrWhiteSpace(failureReport))
            {
                item.ShowMessageDialog(failureReport);
                item.SetStatusTexts(StringTable.LocalizedText469(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                item.IsInstalled = false;
                AppState.ResetSession();
                return;
            }
            // The stopwatch starts only now, so speed and remaining time leave out the resume
            // pass.
            tracker.Stopwatch = Stopwatch.StartNew();
            tracker.ProgressCallback = tracker.UpdateDownloadProgress;
            // DownloadSlots limits how many files transfer at once; both semaphores are disposed
            // when the downloads end.
            using (tracker.DownloadSlots = new SemaphoreSlim(concurrency, concurrency))
            {
                // When the save drive is reported as a solid state drive, up to 4 hash checks run
                // at once (concurrency 12 gives 4, concurrency 2 gives 2); otherwise only 1.
                int verifySlotCount = PathUtils.IsSolidStateDrive(setting.FileSavePath) ? Math.Clamp(concurrency, 1, 4) : 1;
                using (tracker.VerifySlots = new SemaphoreSlim(verifySlotCount, verifySlotCount))
                {
                    // Taken after the resume pass, so files that pass now left out of Completed
                    // are not downloaded again.
                    List<DownloadFileInfo> pendingFiles = downloadFiles.Where(x => !x.Completed).ToList();
                    // Flags are cleared just before the parallel downloads start.
                    FlagStore.ClearFlags();
                    // A task is created for every pending file at once; each waits for a
                    // DownloadSlots slot inside DownloadFileWithRetryAsync, so at most concurrency
                    // files transfer together.
                    await Task.WhenAll(pendingFiles.Select(x => tracker.DownloadFileWithRetryAsync(x)).ToArray()).ConfigureAwait(false);
                    tracker.Stopwatch.Stop();
                    if (!tracker.IsCurrent())
                        return;
                    // The first task to stop the run sets StopReason: 1 for retries used up, 2 for
                    // a full disk, 3 for an unexpected error, 4 for a file in use. Reasons 1 and 4
                    // also show a dialog here; reasons 2 and 3 were already shown by the failing
                    // task.
                    lock (tracker.StopLock)
                    {
                        // Only runs that are still marked installed are reported here; a user stop
                        // clears IsInstalled and falls to the next check.
                        if (tracker.Stopped && item.IsInstalled)
                        {
                            item.IsInstalled = false;
                            AppState.ResetSession();
                            if (tracker.StopReason == 1)
                            {
                                item.ShowMessageDialog(StringTable.LocalizedText470());
                                item.SetStatusTexts(StringTable.LocalizedText470(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                            }
                            else if (tracker.StopReason == 2)
                                item.SetStatusTexts(StringTable.LocalizedText471(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                            else if (tracker.StopReason == 3)
                                item.SetStatusTexts(StringTable.LocalizedText471(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                            else if (tracker.StopReason == 4)
                            {
                                item.ShowMessageDialog(StringTable.LocalizedText472());
                                item.SetStatusTexts(StringTable.LocalizedText472(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                            }
                            item.RefreshButtonsOnUi();
                            return;
                        }
                    }
                    // The user stopped the run: the status keeps the last percent, counts and
                    // sizes.
                    if (!item.IsInstalled)
                    {
                        item.SetStatusTexts(StringTable.LocalizedText473() + tracker.Percent + StringTable.LocalizedText441(), StringTable.LocalizedText157(), tracker.CompletedCount + StringTable.LocalizedText54() + tracker.TotalCountText, tracker.DownloadedText + StringTable.LocalizedText54() + tracker.TotalSizeText, StringTable.LocalizedText175());
                        AppState.ResetSession();
                        item.RefreshButtonsOnUi();
                        return;
                    }
                    // Recounted from the shared list, because the tracker count only grows when a
                    // progress report says a file finished.
                    tracker.CompletedCount = downloadFiles.Count(x => x.Completed);
                    string sizeText = tracker.TotalSizeText + StringTable.LocalizedText54() + tracker.TotalSizeText;
                    SetCompletedStatus(item, StringTable.LocalizedText474(), tracker.CompletedCount, int.Parse(tracker.TotalCountText), sizeText, 100, StringTable.LocalizedText157());
                    // The condition is never true, so this pauses the current thread for about
                    // three seconds before the folder scan.
                    SpinWait.SpinUntil(() => false, 3000);
                    // Final check from disk: the folder is listed again, and each torrent file
                    // adds its torrent size only when a file of the right size exists at its path.
                    DirectoryInfo directory = new DirectoryInfo(setting.FileSavePath);
                    FileInfo[] existingFiles = directory.GetFiles(StringTable.LocalizedText82(), SearchOption.AllDirectories);
                    string rootPath = Path.GetFullPath(setting.FileSavePath);
                    long verifiedBytes = 0L;
                    foreach (MultiFileInfo file in torrent.Files)
                    {
                        string fullPath = Path.GetFullPath(Path.Combine(rootPath, TorrentPathHelper.GetFullPath(file)));
                        FileInfo existing = existingFiles.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.FullName), fullPath, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            // As in the install flow, mode 1 accepts larger files at the torrent
                            // size; other modes need an exact match.
                            if (installMode == 1 && existing.Length >= file.FileSize)
                                verifiedBytes += file.FileSize;
                            else if (existing.Length == file.FileSize)
                                verifiedBytes += file.FileSize;
                        }
                    }
                    // The verified bytes must equal the torrent total and the torrent must list at
                    // least one file. With entries of 10, 20 and 30 bytes and the last file at 29
                    // bytes, 30 is verified against 60 and the run fails.
                    if (tracker.TotalBytes != verifiedBytes || torrent.Files.Count <= 0)
                    {
                        item.ShowMessageDialog(StringTable.LocalizedText475());
                        item.IsInstalled = false;
                        AppState.ResetSession();
                        item.SetStatusTexts(StringTable.LocalizedText476(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText178());
                        return;
                    }
                    int fileCount = torrent.Files.Count;
                    tracker.CompletedCount = fileCount;
                    sizeText = tracker.TotalSizeText + StringTable.LocalizedText54() + tracker.TotalSizeText;
                    // The downloading state ends before the install step; RunTorrentInstallAsync
                    // then opens its own session on the item.
                    item.IsInstalled = false;
                    AppState.ResetSession();
                    // The service is stopped for this product before install planning starts.
                    WebStartLauncher.StopServiceFor(productId);
                    await RunTorrentInstallAsync(item, setting, data, rootPath, torrent, productId, fileCount, sizeText).ConfigureAwait(false);
                    item.RefreshButtonsOnUi();
                }
            }
        }

        /// <summary>
        /// Tries to resume every unfinished file with up to 24 transfers at once, through a
        /// separate DownloadService and the shared HttpClient. It returns the same text as on an
        /// empty list when nothing failed, otherwise a logged report with a heading and the failed
        /// URLs sorted alphabetically.
        /// </summary>
        private static async Task<string> RetryFailedFilesAsync(string productName, List<DownloadFileInfo> files, UCGameItem item, int installAttempt)
        {
            // Nothing pending, a stopped item or an outdated attempt ends the pass before any
            // transfer.
            List<DownloadFileInfo> pendingFiles = files.Where(x => !x.Completed).ToList();
            if (pendingFiles.Count == 0 || !item.IsInstalled || !item.IsCurrentInstallAttempt(installAttempt))
                return StringTable.LocalizedText18();
            using (SemaphoreSlim slots = new SemaphoreSlim(24, 24))
            {
                HttpClient client = DownloadService.SharedHttpClient;
                // This service instance is separate from the one used by the main download, so
                // pausing the main service does not reach these calls.
                DownloadService service = new DownloadService();
                ConcurrentBag<string> failedUrls = new ConcurrentBag<string>();
                int total = pendingFiles.Count;
                int processed = 0;
                // Stop and attempt checks are made both before and after waiting for a slot, so
                // queued files give up quickly once the run is cancelled.
                await Task.WhenAll(pendingFiles.Select(async file =>
                {
                    if (!item.IsInstalled || !item.IsCurrentInstallAttempt(installAttempt))
                        return;
                    await slots.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (!item.IsInstalled || !item.IsCurrentInstallAttempt(installAttempt))
                            return;
                        // A false result records the URL; an exception thrown here still releases
                        // the slot and ends Task.WhenAll with that exception.
                        if (!await service.TryResumeDownloadAsync(file, client).ConfigureAwait(false))
                            failedUrls.Add(file.FileUrl);
                    }
                    finally
                    {
                        slots.Release();
                    }
                    // Files that returned early never reach this increment, so the last progress
                    // update shows up only when every file was tried.
                    int done = Interlocked.Increment(ref processed);
                    if (item.IsCurrentInstallAttempt(installAttempt) && (done % 25 == 0 || done == total))
                        item.SetStatusTexts(StringTable.LocalizedText467() + done + StringTable.LocalizedText54() + total, StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
                }));
                // ConcurrentBag lets the parallel tasks add URLs without a lock; the order is
                // fixed by sorting below.
                if (failedUrls.IsEmpty)
                    return StringTable.LocalizedText18();
                StringBuilder report = new StringBuilder();
                report.AppendLine(StringTable.LocalizedText165() + productName + StringTable.LocalizedText497());
                foreach (string url in failedUrls.OrderBy(x => x))
                    report.AppendLine(url);
                string text = report.ToString();
                Logger.Log(text, false);
                return text;
            }
        }

        /// <summary>
        /// The download trust holds only when version and path are both recorded, the folder
        /// exists, the version matches the resolved one, and both paths resolve to the same full
        /// path, ignoring case.
        /// </summary>
        private static bool IsScatterDownloadTrusted(ProductSetting setting, ProductData data, string savePath, string productId)
        {
            if (string.IsNullOrWhiteSpace(setting.ScatterDownloadTrustedVersion) || string.IsNullOrWhiteSpace(setting.ScatterDownloadTrustedPath))
                return false;
            if (!Directory.Exists(savePath))
                return false;
            string expectedVersion = VersionCatalog.ResolveVersion(productId, data);
            if (!string.Equals(setting.ScatterDownloadTrustedVersion, expectedVersion, StringComparison.OrdinalIgnoreCase))
                return false;
            string fullPath = Path.GetFullPath(savePath);
            string trustedPath = Path.GetFullPath(setting.ScatterDownloadTrustedPath);
            return string.Equals(fullPath, trustedPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same test, using the product id stored in the setting.
        /// </summary>
        private static bool IsScatterDownloadTrustedForProduct(ProductSetting setting, ProductData data, string savePath)
        {
            return IsScatterDownloadTrusted(setting, data, savePath, setting?.ProductID ?? StringTable.LocalizedText18());
        }

        /// <summary>
        /// Only a completed registry install can mismatch. The installed version is the recorded
        /// catalog version, or the download-trusted version when none was recorded; a blank
        /// installed version counts as no mismatch.
        /// </summary>
        internal static bool HasScatterInstallVersionMismatch(ProductSetting setting, ProductData data, string productId)
        {
            if (!setting.ScatterInstallRegistryCompleted)
                return false;
            string installedVersion = string.IsNullOrWhiteSpace(setting.ScatterInstalledCatalogVersion) ? setting.ScatterDownloadTrustedVersion ?? StringTable.LocalizedText18() : setting.ScatterInstalledCatalogVersion;
            string expectedVersion = VersionCatalog.ResolveVersion(productId, data);
            return !(string.IsNullOrWhiteSpace(installedVersion) || string.Equals(installedVersion, expectedVersion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same check, using the setting's own product id.
        /// </summary>
        internal static bool IsScatterInstallOutdated(ProductSetting setting, ProductData data)
        {
            return HasScatterInstallVersionMismatch(setting, data, setting?.ProductID ?? StringTable.LocalizedText18());
        }

        /// <summary>
        /// In mode 1 a registry mismatch or a changed manifest version replaces the given text with
        /// the download-needed label; in every other case the fallback is shown. &amp;&amp; binds
        /// tighter than ||, so the mode test alone can return the fallback.
        /// </summary>
        private static string ResolveStatusText(int installMode, ProductSetting setting, ProductData data, string productId, string fallback)
        {
            if (installMode != 1 || !HasScatterInstallVersionMismatch(setting, data, productId) && !IsManifestVersionChanged(setting, productId, data))
                return fallback;
            return StringTable.LocalizedText204();
        }

        /// <summary>
        /// Runs only when a download-trusted version is recorded but no longer holds. A moved or
        /// missing folder clears all scatter client state; the same folder with another version
        /// clears only the download trust. Both cases stop the service.
        /// </summary>
        private static void ReconcileScatterDownloadTrust(ProductSetting setting, ProductData data, string savePath, string productId)
        {
            if (string.IsNullOrWhiteSpace(setting.ScatterDownloadTrustedVersion))
                return;
            if (IsScatterDownloadTrusted(setting, data, savePath, productId))
                return;
            if (string.IsNullOrWhiteSpace(setting.ScatterDownloadTrustedPath) || !string.Equals(Path.GetFullPath(savePath), Path.GetFullPath(setting.ScatterDownloadTrustedPath), StringComparison.OrdinalIgnoreCase) || !Directory.Exists(savePath))
                setting.ClearScatterClientState();
            else
                setting.ClearScatterDownloadTrust();
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText205() + ex.Message, false);
            }
        }

        /// <summary>
        /// Keeps a valid trust record, and also keeps one whose version changed while the folder
        /// stayed the same. The stored version is then still there for the IsManifestVersionChanged
        /// calls made later in the flows. Other stale records are cleared and the service is
        /// stopped.
        /// </summary>
        private static void ReconcileManifestTrust(ProductSetting setting, ProductData data, string savePath, string productId)
        {
            if (string.IsNullOrWhiteSpace(setting.ManifestSha256VerifiedVersion))
                return;
            if (IsManifestTrustValid(setting, data, savePath, productId))
                return;
            string expectedVersion = VersionCatalog.ResolveVersion(productId, data);
            bool versionChanged = !string.Equals(setting.ManifestSha256VerifiedVersion, expectedVersion, StringComparison.OrdinalIgnoreCase);
            // Both paths must be set and resolve to the same full path, ignoring case.
            bool samePath = !string.IsNullOrWhiteSpace(setting.ManifestSha256VerifiedPath) && !string.IsNullOrWhiteSpace(savePath) && string.Equals(Path.GetFullPath(savePath), Path.GetFullPath(setting.ManifestSha256VerifiedPath), StringComparison.OrdinalIgnoreCase);
            // & evaluates both flags; the result is the same as with && since both are plain
            // bools.
            if (versionChanged & samePath)
                return;
            setting.ClearManifestSha256Trust();
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText206() + ex.Message, false);
            }
        }

        /// <summary>
        /// Joins at most maxCount names, one per line. With 15 items and the default 12, twelve
        /// names are listed followed by a note carrying the full count of 15. An empty list returns
        /// the shared placeholder text.
        /// </summary>
        private static string FormatItemList(IReadOnlyList<NamedItem> items, int maxCount = 12)
        {
            if (items.Count == 0)
                return StringTable.LocalizedText18();
            List<string> names = items.Take(maxCount).Select(x => x.GetName()).ToList();
            StringBuilder builder = new StringBuilder(string.Join(Environment.NewLine, names));
            // The overflow note goes on its own line after the last name, then ends with a newline.
            if (items.Count > maxCount)
                builder.AppendLine().AppendLine(StringTable.LocalizedText207() + items.Count + StringTable.LocalizedText208());
            return builder.ToString();
        }

        /// <summary>
        /// A failed stop is logged with the product id and never thrown.
        /// </summary>
        private static void StopServiceSafely(string productId)
        {
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText209() + ex.Message, false);
            }
        }

        /// <summary>
        /// Sets the status, the count text as completed + separator + total, the size text and the
        /// progress in one step.
        /// </summary>
        private static void SetCompletedStatus(UCGameItem item, string status, int completedCount, int totalCount, string sizeText, int progress, string label)
        {
            item.SetStatusTexts(status, label, completedCount + StringTable.LocalizedText54() + totalCount, sizeText, StringTable.LocalizedText18());
            item.SetProgressValue(progress, label);
        }

        /// <summary>
        /// Starts a new item session and captures its cancel version and token so the manifest
        /// check can be abandoned when the user starts or cancels again. The plan is applied in
        /// deferred mode. The finally block resets the item on the UI thread even when planning or
        /// applying throws.
        /// </summary>
        private static async Task<bool> RunTorrentInstallAsync(UCGameItem item, ProductSetting setting, ProductData data, string savePath, Torrent torrent, string productId, int count, string sizeText)
        {
            int session = item.BeginNewSession();
            int cancelVersion = item.GetCancelVersion();
            CancellationToken token = item.GetCancellationToken();
            try
            {
                // The status shows how many entries FileVerifier counts as valid, and the action
                // control is enabled, presumably so the check can be interrupted.
                await item.Dispatcher.InvokeAsync(() =>
                {
                    item.SetStatusTexts(StringTable.LocalizedText403() + FileVerifier.CountValidEntries(data), StringTable.LocalizedText157(), count + StringTable.LocalizedText54() + count, sizeText, StringTable.LocalizedText188());
                    item.EnableActionOnUi();
                });
                // The result decides whether the install goes ahead, waits, or asks the user to
                // repair damaged files.
                InstallPlanResult plan = await LoadInstallPlanAsync(item, setting, data, savePath, torrent, productId, count, sizeText, session, cancelVersion, token).ConfigureAwait(false);
                return await ApplyInstallPlanAsync(item, setting, data, savePath, torrent, productId, count, sizeText, plan, ManifestCheckMode.Deferred).ConfigureAwait(false);
            }
            finally
            {
                await item.Dispatcher.InvokeAsync(item.ResetAfterStop);
            }
        }

        /// <summary>
        /// Same plan-and-apply sequence as RunTorrentInstallAsync, but it reuses the caller's
        /// session, cancel version and token, does not reset the item afterwards, and lets the
        /// caller choose how a repair continues.
        /// </summary>
        internal static async Task RunTorrentDownloadAsync(UCGameItem item, ProductSetting setting, ProductData data, Torrent torrent, string productId, int count, string sizeText, int session, int cancelVersion, CancellationToken token, ManifestCheckMode mode)
        {
            // The save path is normalized here; RunTorrentInstallAsync relies on its caller for
            // that.
            string savePath = Path.GetFullPath(setting.FileSavePath);
            InstallPlanResult plan = await LoadInstallPlanAsync(item, setting, data, savePath, torrent, productId, count, sizeText, session, cancelVersion, token).ConfigureAwait(false);
            await ApplyInstallPlanAsync(item, setting, data, savePath, torrent, productId, count, sizeText, plan, mode).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns Unset when trust is already active, when there are no manifest files, or when
        /// the check finds no damaged files, and in that last case records new trust. It returns
        /// Pending when the session was replaced or the check was cancelled, and Done with the
        /// damaged entries otherwise.
        /// </summary>
        private static async Task<InstallPlanResult> LoadInstallPlanAsync(UCGameItem item, ProductSetting setting, ProductData data, string savePath, Torrent torrent, string productId, int count, string sizeText, int session, int cancelVersion, CancellationToken token)
        {
            if (setting.IsManifestSha256TrustActive(data, savePath))
            {
                Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText477() + data.Version, false);
                return new InstallPlanResult { Kind = ViewState.Unset };
            }
            if (!FileVerifier.HasManifestFiles(data))
                return new InstallPlanResult { Kind = ViewState.Unset };
            // Only files listed in the torrent are passed to the damage check.
            HashSet<string> torrentPaths = FileVerifier.GetTorrentPathSet(torrent.Files);
            string countText = count + StringTable.LocalizedText54() + count;
            try
            {
                // The hash check runs on the thread pool; progress reports carry the session and
                // cancel version so the item can tell which run they belong to.
                IReadOnlyList<NamedItem> damagedFiles = await Task.Run(() => FileVerifier.FindDamagedFiles(savePath, data, torrentPaths, (checkedCount, totalCount) => item.ReportVerifyProgress(session, cancelVersion, checkedCount, totalCount, countText, sizeText), token)).ConfigureAwait(false);
                // A newer session owns the item now, so this result is reported as Pending and no
                // trust is changed.
                if (!item.IsCurrentSession(session))
                    return new InstallPlanResult { Kind = ViewState.Pending };
                if (damagedFiles.Count == 0)
                {
                    // A clean check stores trust for this version and folder so later runs skip
                    // the hashing.
                    setting.SetManifestSha256Trust(data, savePath);
                    StopServiceSafely(productId);
                    Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText478() + torrentPaths.Count, false);
                    return new InstallPlanResult { Kind = ViewState.Unset };
                }
                // Any damage clears trust first, so a later run checks again even when the user
                // declines the repair.
                setting.ClearManifestSha256Trust();
                StopServiceSafely(productId);
                foreach (NamedItem entry in damagedFiles)
                    Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText6() + entry.GetPriority() + StringTable.LocalizedText6() + entry.GetName(), false);
                // Each damaged entry is logged with its priority before the list is returned for
                // ApplyInstallPlanAsync to sort.
                return new InstallPlanResult { Kind = ViewState.Done, Items = damagedFiles };
            }
            catch (OperationCanceledException)
            {
                Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText479(), false);
                return new InstallPlanResult { Kind = ViewState.Pending };
            }
        }

        /// <summary>
        /// Marks the downloaded files as trusted for this version and folder. It also resets the
        /// registry completion and installed version, so the product counts as not registered until
        /// RunScatterRemoveAsync finishes.
        /// </summary>
        private static void SetScatterDownloadTrust(ProductSetting setting, ProductData data, string savePath)
        {
            setting.ScatterDownloadTrustedVersion = data.Version;
            setting.ScatterDownloadTrustedPath = savePath;
            setting.ScatterInstallRegistryCompleted = false;
            setting.ScatterInstalledCatalogVersion = null;
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText205() + ex.Message, false);
            }
        }

        /// <summary>
        /// Recomputes progress after a repair. A file of exact size counts fully, a shorter file
        /// adds its partial bytes, and a longer one counts at torrent size in mode 1 but is ignored
        /// in other modes. A torrent whose total is zero gives 0% instead of dividing by zero.
        /// </summary>
        private static (int CompletedCount, long CompletedBytes, int Percent, string CountText, string SizeText) ComputeTorrentProgress(Torrent torrent, string savePath, int installMode, TempFileInfo fileInfos)
        {
            int completedCount = 0;
            long completedBytes = 0L;
            long totalSize = torrent.TotalSize;
            string totalText = ((float)Utilities.ConvertToGB(totalSize)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
            if (fileInfos != null)
            {
                foreach (MultiFileInfo file in torrent.Files)
                {
                    string fullPath = Path.GetFullPath(Path.Combine(savePath, TorrentPathHelper.GetFullPath(file)));
                    FileInfo existing = fileInfos.FileList.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.FullName), fullPath, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        // For example, 5 files of 1 GB with four complete and one half done give 4
                        // of 5 and 4.5 GB, which is 90%.
                        if (installMode == 1 && existing.Length >= file.FileSize)
                        {
                            completedCount++;
                            completedBytes += file.FileSize;
                        }
                        else if (existing.Length == file.FileSize)
                        {
                            completedBytes += existing.Length;
                            completedCount++;
                        }
                        else if (existing.Length < file.FileSize)
                            completedBytes += existing.Length;
                    }
                }
            }
            int percent = totalSize > 0L ? (int)((float)completedBytes / totalSize * 100f) : 0;
            string completedText = ((float)Utilities.ConvertToGB(completedBytes)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141();
            return (completedCount, completedBytes, percent, completedCount + StringTable.LocalizedText54() + torrent.Files.Count, completedText + StringTable.LocalizedText54() + totalText);
        }

        /// <summary>
        /// Finishes a mode-1 install after a clean manifest check. A changed manifest version or a
        /// registry mismatch only shows the download-needed state. Otherwise download trust is
        /// recorded, shortcuts are created, registration runs when auto-install is on, and the
        /// completion status is set.
        /// </summary>
        private static async Task RunScatterInstallAsync(UCGameItem item, ProductSetting setting, ProductData data, string savePath, Torrent torrent, string productId, int count, string sizeText)
        {
            // On a version change nothing is recorded, so the next install flow still sees the
            // product as needing a download.
            if (IsManifestVersionChanged(setting, productId, data) || HasScatterInstallVersionMismatch(setting, data, productId))
            {
                Logger.Log(StringTable.LocalizedText448() + productId + StringTable.LocalizedText449(), false);
                string torrentFileCount = torrent.Files.Count.ToString();
                await item.Dispatcher.InvokeAsync(() =>
                {
                    item.SetStatusTexts(StringTable.LocalizedText204(), StringTable.LocalizedText18(), StringTable.LocalizedText433() + torrentFileCount, sizeText, setting.ScatterInstallRegistryCompleted ? StringTable.LocalizedText177() : StringTable.LocalizedText175());
                    item.SetProgressForeground(0);
                    item.SetProgressValue(0, StringTable.LocalizedText18());
                    item.RefreshButtonsOnUi();
                });
                return;
            }
            // This also clears the registry completion flag, which RunScatterRemoveAsync sets
            // again on success.
            SetScatterDownloadTrust(setting, data, savePath);
            DiagnosticLog.Log(StringTable.LocalizedText450(), productId);
            // Shortcuts are made on the UI thread; a failure is logged and the install still
            // continues.
            await item.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    int shortcutCount = ShortcutManager.CreateShortcuts(setting.FileSavePath);
                    DiagnosticLog.Log(StringTable.LocalizedText430(), productId + StringTable.LocalizedText431() + shortcutCount);
                }
                catch (Exception ex)
                {
                    Logger.Log(StringTable.LocalizedText256() + productId + StringTable.LocalizedText6() + ex.Message, false);
                }
            });
            // With auto-install on, the bar is filled and registration runs right away; otherwise
            // the user starts it later.
            if (setting.IfAutoInstall)
            {
                await item.Dispatcher.InvokeAsync(() => item.SetProgressValue(100, StringTable.LocalizedText157()));
                await RunScatterRemoveAsync(item, productId, data, setting, torrent).ConfigureAwait(false);
            }
            string fileCountText = torrent.Files.Count.ToString();
            await item.Dispatcher.InvokeAsync(() =>
            {
                item.SetStatusTexts(StringTable.LocalizedText432(), StringTable.LocalizedText157(), count + StringTable.LocalizedText54() + fileCountText, sizeText, GetInstallStateText(1, setting));
                item.SetProgressValue(100, StringTable.LocalizedText157());
                item.RefreshButtonsOnUi();
            });
        }

        /// <summary>
        /// Acts on the plan: Unset finishes the install, Pending marks the item ready to start
        /// again, and Done sorts damaged entries. Low-priority entries block the install with a
        /// dialog; the others are repaired after the user confirms. It returns true only for Unset.
        /// </summary>
        private static async Task<bool> ApplyInstallPlanAsync(UCGameItem item, ProductSetting setting, ProductData data, string savePath, Torrent torrent, string productId, int count, string sizeText, InstallPlanResult plan, ManifestCheckMode mode)
        {
            // Here the mode comes only from the catalog, matched with ordinal ==, so the product
            // id's case must match; an unknown product gets mode 0.
            int installMode = AppState.ProductCatalog?.Products?.FirstOrDefault(x => x.ProductId == productId)?.InstallMode ?? 0;
            string countText = count + StringTable.LocalizedText54() + count;
            // No damage: mode 1 goes through the scatter install, and other modes show completion
            // and may start the installer.
            if (plan.Kind == ViewState.Unset)
            {
                if (installMode == 1)
                {
                    await RunScatterInstallAsync(item, setting, data, savePath, torrent, productId, count, sizeText).ConfigureAwait(false);
                }
                else
                {
                    await item.Dispatcher.InvokeAsync(() =>
                    {
                        item.SetStatusTexts(StringTable.LocalizedText434(), StringTable.LocalizedText157(), countText, sizeText, GetInstallStateText(installMode, setting));
                        item.SetProgressValue(100, StringTable.LocalizedText157());
                        item.RefreshButtonsOnUi();
                    });
                    if (setting.IfAutoInstall)
                        await item.Dispatcher.InvokeAsync(() => item.LaunchInstaller());
                }
                return true;
            }
            // An interrupted or superseded check leaves the item ready to start again and changes
            // no trust.
            if (plan.Kind == ViewState.Pending)
            {
                await item.Dispatcher.InvokeAsync(() =>
                {
                    item.MarkReadyToStart();
                    item.SetStatusTexts(StringTable.LocalizedText174(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                    item.RefreshButtonsOnUi();
                });
                return false;
            }
            IReadOnlyList<NamedItem> items = plan.Items;
            // The split is by priority: Low entries block the install, and every other priority is
            // offered for repair.
            List<NamedItem> blockingItems = items.Where(x => x.GetPriority() == ItemPriority.Low).ToList();
            List<NamedItem> repairItems = items.Where(x => x.GetPriority() != ItemPriority.Low).ToList();
            // Any blocking entry stops the install after listing up to 12 names; nothing is
            // deleted.
            if (blockingItems.Count > 0)
            {
                string message = StringTable.LocalizedText451() + Environment.NewLine + FormatItemList(blockingItems, 12);
                await item.Dispatcher.InvokeAsync(() => item.ShowMessageDialog(message));
                await item.Dispatcher.InvokeAsync(() => item.SetStatusTexts(StringTable.LocalizedText435(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175()));
                return false;
            }
            string listText = FormatItemList(repairItems, 12);
            // ShowConfirmDialog runs on the UI thread, and its result is passed back through the
            // dispatcher.
            AppDialogResult answer = await item.Dispatcher.InvokeAsync(() => item.ShowConfirmDialog(StringTable.LocalizedText436() + Environment.NewLine + listText + Environment.NewLine + Environment.NewLine + StringTable.LocalizedText437(), StringTable.LocalizedText438()));
            if (answer != AppDialogResult.OK)
            {
                await item.Dispatcher.InvokeAsync(() => item.SetStatusTexts(StringTable.LocalizedText439(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175()));
                return false;
            }
            // Only High-priority entries are deleted; entries of any other non-Low priority are
            // listed in the dialog but left on disk.
            foreach (NamedItem entry in repairItems)
            {
                if (entry.GetPriority() == ItemPriority.High)
                {
                    // Manifest names use '/', which is changed to the platform separator and
                    // checked against the save folder before anything is deleted.
                    string relativeName = entry.GetName().Replace('/', Path.DirectorySeparatorChar);
                    if (!IsPathInside(savePath, relativeName))
                        continue;
                    string fullPath = Path.GetFullPath(Path.Combine(savePath, relativeName));
                    try
                    {
                        if (File.Exists(fullPath))
                            File.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(StringTable.LocalizedText172() + productId + StringTable.LocalizedText452() + entry.GetName() + StringTable.LocalizedText53() + ex.Message, false);
                    }
                }
            }
            // After a repair the registry install no longer matches what is on disk, so its
            // completion and recorded version are cleared.
            if (setting.ScatterInstallRegistryCompleted)
            {
                setting.ScatterInstallRegistryCompleted = false;
                setting.ScatterInstalledCatalogVersion = null;
                StopServiceSafely(productId);
            }
            // Download trust is cleared as well, so the next install flow scans the disk again
            // instead of trusting the old download.
            setting.ClearScatterDownloadTrust();
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText205() + productId + StringTable.LocalizedText453() + ex.Message, false);
            }
            // Lists the files again after the deletions so the progress shown reflects what is
            // left.
            TempFileInfo fileInfo = new DownloadService().ListFiles(productId, savePath, false);
            var progress = ComputeTorrentProgress(torrent, savePath, installMode, fileInfo);
            int percent = progress.Percent;
            string progressCount = progress.CountText;
            string progressSize = progress.SizeText;
            // Saved on the item as well as shown, for whatever starts the repair download next.
            item.PendingProgressValue = percent;
            await item.Dispatcher.InvokeAsync(() =>
            {
                item.SetProgressForeground(percent);
                item.SetProgressValue(percent, StringTable.LocalizedText18());
                item.SetStatusTexts(StringTable.LocalizedText440() + percent + StringTable.LocalizedText441(), StringTable.LocalizedText18(), progressCount, progressSize, StringTable.LocalizedText188());
            });
            // Deferred only sets a flag on the item for the repair to run later; any other mode
            // starts InvokeCompleteInstall at once.
            if (mode == ManifestCheckMode.Deferred)
                item.PendingReinstallFlag = true;
            else
                await item.Dispatcher.InvokeAsync(() => item.InvokeCompleteInstall());
            return false;
        }

        /// <summary>
        /// Download-trust check using the setting's own product id.
        /// </summary>
        internal static bool IsScatterTrustCurrent(ProductSetting setting, ProductData data, string savePath)
        {
            return IsScatterDownloadTrustedForProduct(setting, data, savePath);
        }

        /// <summary>
        /// Registers an installed mode-1 product. Each step that fails stops the method with a
        /// logged reason and returns false. In order: manifest trust must be active, the product
        /// must be in the catalog, the web-start product must resolve, the install executable must
        /// exist and its registry path be written, and the remove bundle must be written. Only then
        /// is the product registered and the registry completion recorded.
        /// </summary>
        internal static async Task<bool> RunScatterRemoveAsync(UCGameItem item, string productId, ProductData data, ProductSetting setting, Torrent torrent = null)
        {
            // Shared failure handler: it keeps the current detail text and switches the install
            // label to the not-installed one.
            void ShowRemoveFailed()
            {
                item.ShowMessageDialog(data.ProductName + StringTable.LocalizedText443());
                item.SetStatusTexts(item.ProgressDetailText.Text, StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText176());
                item.RefreshButtonsOnUi();
            }

            DiagnosticLog.Log(StringTable.LocalizedText483(), productId);
            string savePath = Path.GetFullPath(setting.FileSavePath);
            // A stale manifest trust asks for a new check instead of reporting a failure, and
            // nothing is registered.
            if (IsManifestTrustStale(data, setting, savePath))
            {
                Logger.Log(StringTable.LocalizedText484() + productId + StringTable.LocalizedText485(), false);
                await item.Dispatcher.InvokeAsync(() =>
                {
                    item.ShowMessageDialog(StringTable.LocalizedText442());
                    item.MarkReadyToStart();
                    item.SetStatusTexts(StringTable.LocalizedText174(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText175());
                    item.RefreshButtonsOnUi();
                });
                return false;
            }
            ProductInfo product = AppState.ProductCatalog?.Products?.FirstOrDefault(x => x.ProductId == productId);
            if (product == null)
            {
                Logger.Log(StringTable.LocalizedText486() + productId, false);
                await item.Dispatcher.InvokeAsync(ShowRemoveFailed);
                return false;
            }
            // ResolveProductAsync gets the startup arguments and the product's service code and
            // region; an exception here is logged and counts as a failure.
            try
            {
                DiagnosticLog.Log(StringTable.LocalizedText487(), productId);
                await WebStartLauncher.ResolveProductAsync(new WebStartParaModel(AppState.StartupArguments), new WebStartDataModel
                {
                    ServiceCode = product.ServiceCode,
                    ServiceRegion = product.ServiceRegion
                }, false).ConfigureAwait(false);
                DiagnosticLog.Log(StringTable.LocalizedText488(), productId);
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText484() + productId + StringTable.LocalizedText489() + ex.Message, false);
                await item.Dispatcher.InvokeAsync(ShowRemoveFailed);
                return false;
            }
            DiagnosticLog.Log(StringTable.LocalizedText490(), productId + StringTable.LocalizedText491() + setting.ExcuteFileName);
            // The executable path must be set and exist before it is written to the registry.
            string installExecutable = setting.InstallExcuteFilePath;
            if (string.IsNullOrWhiteSpace(installExecutable) || !File.Exists(installExecutable))
            {
                Logger.Log(StringTable.LocalizedText484() + productId + StringTable.LocalizedText492() + installExecutable, false);
                await item.Dispatcher.InvokeAsync(ShowRemoveFailed);
                return false;
            }
            DiagnosticLog.Log(StringTable.LocalizedText493(), productId);
            if (!WebStartLauncher.WriteRegistryPath(installExecutable))
            {
                Logger.Log(StringTable.LocalizedText484() + productId + StringTable.LocalizedText494() + installExecutable, false);
                await item.Dispatcher.InvokeAsync(ShowRemoveFailed);
                return false;
            }
            // Routes the remove component's log output into this application's logger.
            ScatterRemoveLog.Write = message => Logger.Log(message, false);
            // The manifest is built from the product, its setting and its service code and region,
            // and is written into the save folder with the remove executable found under the
            // application's base directory.
            ScatterRemoveManifest manifest = ManifestFactory.BuildManifest(productId, data, setting, product.ServiceCode, product.ServiceRegion);
            string removeExecutable = ScatterInstallBundleWriter.ResolveDorrolixRootScatterRemoveExe(AppContext.BaseDirectory);
            if (string.IsNullOrWhiteSpace(removeExecutable) || !ScatterInstallBundleWriter.TryWrite(setting.FileSavePath, manifest, removeExecutable))
            {
                Logger.Log(StringTable.LocalizedText484() + productId + StringTable.LocalizedText495(), false);
                await item.Dispatcher.InvokeAsync(ShowRemoveFailed);
                return false;
            }
            // Registration happens only after every earlier step succeeded; the flag and version
            // set next are what HasScatterInstallVersionMismatch and GetInstallStateText read
            // later.
            ArpRegistryGateway.Register(productId, data, setting, product.ServiceCode, product.ServiceRegion, installExecutable);
            setting.ScatterInstallRegistryCompleted = true;
            setting.ScatterInstalledCatalogVersion = data.Version;
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText484() + ex.Message, false);
            }
            // Without a torrent the count and size texts are null, and the status below falls back
            // to the item's current size text.
            string countText = torrent != null ? torrent.Files.Count + StringTable.LocalizedText54() + torrent.Files.Count : null;
            string sizeText = torrent != null
                ? ((float)Utilities.ConvertToGB(torrent.TotalSize)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText161() + ((float)Utilities.ConvertToGB(torrent.TotalSize)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141()
                : null;
            DiagnosticLog.Log(StringTable.LocalizedText496(), productId);
            // The message box and the final status both run on the UI thread; the method returns
            // true only after they were shown.
            await item.Dispatcher.InvokeAsync(() =>
            {
                CustomMessageBox.Show(data.ProductName + StringTable.LocalizedText444() + Environment.NewLine + StringTable.LocalizedText445(), StringTable.LocalizedText163(), false, Window.GetWindow(item));
                item.SetStatusTexts(StringTable.LocalizedText446(), StringTable.LocalizedText157(), countText ?? item.SizeText?.Text ?? StringTable.LocalizedText18(), sizeText ?? StringTable.LocalizedText18(), GetInstallStateText(1, setting));
                item.SetProgressValue(100, StringTable.LocalizedText157());
                item.RefreshButtonsOnUi();
                DiagnosticLog.Log(StringTable.LocalizedText447(), productId);
            });
            return true;
        }

        /// <summary>
        /// Result of LoadInstallPlanAsync: Kind tells which path ApplyInstallPlanAsync takes, and
        /// Items holds damaged entries only for Done.
        /// </summary>
        private sealed class InstallPlanResult
        {
            public ViewState Kind { get; set; }

            /// <summary>
            /// Defaults to an empty array, so Unset and Pending results never carry a null list.
            /// </summary>
            public IReadOnlyList<NamedItem> Items { get; set; } = Array.Empty<NamedItem>();
        }

        /// <summary>
        /// Per-run state shared by every parallel file task of one update. ProgressLock guards the
        /// byte, speed and count fields; StopLock guards Stopped and StopReason.
        /// </summary>
        private sealed class DownloadProgressTracker
        {
            public UCGameItem Item;
            public int InstallAttempt;
            public string ProductId;
            /// <summary>
            /// Guards Stopped and StopReason; the update flow also locks it while it reads the stop
            /// result.
            /// </summary>
            public object StopLock;
            public bool Stopped;
            public int StopReason;
            public DownloadService Service;
            /// <summary>
            /// Held for every progress report, so concurrent files add their bytes one at a time.
            /// </summary>
            public object ProgressLock;
            /// <summary>
            /// Starts at the bytes already on disk and grows by each reported chunk.
            /// </summary>
            public long DownloadedBytes;
            public string DownloadedText;
            public int BytesSinceTick;
            public double ElapsedSeconds;
            public Stopwatch Stopwatch;
            public float LastTickSeconds;
            /// <summary>
            /// Bytes per second from the last sample of at least one second; it stays unchanged
            /// between samples.
            /// </summary>
            public float BytesPerSecond;
            public float SpeedMb;
            public int Percent;
            public long TotalBytes;
            public string RemainingText;
            public int CompletedCount;
            public long LastUiTick;
            public string TotalCountText;
            public string TotalSizeText;
            public bool SuppressForeground;
            /// <summary>
            /// Caps how many files download at once; a slot is held through a file's backoff delays
            /// too.
            /// </summary>
            public SemaphoreSlim DownloadSlots;
            /// <summary>
            /// Set to UpdateDownloadProgress and passed to every DownloadFileAsync call.
            /// </summary>
            public Action<int, bool, bool, bool, string> ProgressCallback;
            public ProductData Data;
            /// <summary>
            /// Caps the parallel SHA-256 checks of finished files, one slot per check.
            /// </summary>
            public SemaphoreSlim VerifySlots;

            /// <summary>
            /// True while the item still runs this attempt; it is checked before any state or UI
            /// change.
            /// </summary>
            internal bool IsCurrent()
            {
                return Item.IsCurrentInstallAttempt(InstallAttempt);
            }

            /// <summary>
            /// The first reason wins. Later failures from other parallel files are ignored so the
            /// UI reports the original cause. Downloads are paused outside the lock so the lock is
            /// held only for the flag change.
            /// </summary>
            internal void MarkDownloadFinished(int reason)
            {
                // Only the flag change is inside the lock; PauseDownloads is called outside it.
                lock (StopLock)
                {
                    if (Stopped)
                        return;
                    Stopped = true;
                    StopReason = reason;
                }
                // Runs only for the first reason; later calls return before this line.
                Service.PauseDownloads();
            }

            /// <summary>
            /// Called by the download service for each chunk. It adds the bytes, updates speed
            /// every second or more, and estimates remaining time from the last speed. The UI is
            /// refreshed at most every 150 ms unless the report is final, a file finished, or the
            /// caller forces it.
            /// </summary>
            internal void UpdateDownloadProgress(int bytes, bool isFinalReport, bool fileCompleted, bool forceB, string fileName)
            {
                if (!IsCurrent())
                    return;
                lock (ProgressLock)
                {
                    DownloadedBytes += bytes;
                    // Below 1024 MB the amount is shown in MB, above that in GB.
                    float downloadedMb = Utilities.ConvertToMB(DownloadedBytes);
                    DownloadedText = downloadedMb > 1024f
                        ? ((float)Utilities.ConvertToGB(DownloadedBytes)).ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText141()
                        : downloadedMb.ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText140();
                    BytesSinceTick += bytes;
                    ElapsedSeconds = Stopwatch.Elapsed.TotalSeconds;
                    // Speed is sampled over at least one second: 30 MB over 1.5 s gives 20 MB/s,
                    // and the counter then starts again.
                    float interval = (float)ElapsedSeconds - LastTickSeconds;
                    if (interval >= 1f)
                    {
                        BytesPerSecond = BytesSinceTick / interval;
                        SpeedMb = Utilities.ConvertToMB(BytesPerSecond);
                        BytesSinceTick = 0;
                    }
                    // The percent is truncated the same way as in the install flow.
                    Percent = (int)((float)DownloadedBytes / TotalBytes * 100f);
                    // Remaining time uses the last sampled speed; 600 MB left at 20 MB/s gives 30
                    // seconds.
                    int remainingSeconds = (int)((TotalBytes - DownloadedBytes) / BytesPerSecond);
                    // Integer division: remainingSeconds / 60 truncates before the float
                    // conversion, so 119 s gives 1 minute and is shown in seconds.
                    float remainingMinutes = remainingSeconds / 60;
                    // Over an hour is shown as hours and minutes: 7530 seconds makes 125 minutes,
                    // so 2 hours and 5 minutes.
                    if (remainingMinutes > 60f)
                        RemainingText = (int)remainingMinutes / 60 + StringTable.LocalizedText424() + (remainingMinutes % 60f) + StringTable.LocalizedText425();
                    else if (remainingMinutes <= 1f)
                        RemainingText = remainingSeconds + StringTable.LocalizedText426();
                    else
                        RemainingText = remainingMinutes + StringTable.LocalizedText425();
                    // BytesSinceTick is zero right after a sample, so the next interval is
                    // measured from here.
                    if (BytesSinceTick == 0)
                        LastTickSeconds = (float)Stopwatch.Elapsed.TotalSeconds;
                    if (fileCompleted)
                        CompletedCount++;
                    // The three bool flags are combined with |, so any one of them bypasses the
                    // 150 ms limit.
                    bool force = isFinalReport | fileCompleted | forceB;
                    long now = Environment.TickCount64;
                    if (force || now - LastUiTick >= 150L)
                    {
                        LastUiTick = now;
                        if (IsCurrent())
                        {
                            string speedText = SpeedMb.ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText429();
                            Item.SetStatusTexts(StringTable.LocalizedText427() + Percent + StringTable.LocalizedText428() + RemainingText, speedText, CompletedCount + StringTable.LocalizedText54() + TotalCountText, DownloadedText + StringTable.LocalizedText54() + TotalSizeText, StringTable.LocalizedText18());
                            Item.SetProgressValue(Percent, SpeedMb.ToString(StringTable.LocalizedText160()) + StringTable.LocalizedText429());
                            if (!SuppressForeground)
                                Item.SetProgressForeground(Percent);
                        }
                    }
                }
            }

            /// <summary>
            /// Downloads one file while holding a slot for all of its retries. The outer loop
            /// restarts after a non-final result or a transient error, with exponential backoff.
            /// The inner loop retries right away with growing delays when the disk is full. Any
            /// other failure stops the whole run through MarkDownloadFinished.
            /// </summary>
            internal async Task DownloadFileWithRetryAsync(DownloadFileInfo file)
            {
                await DownloadSlots.WaitAsync().ConfigureAwait(false);
                try
                {
                    // attempt counts across outer restarts, so incomplete results and transient
                    // errors share the five-retry limit.
                    int attempt = 0;
                    while (true)
                    {
                        lock (StopLock)
                        {
                            if (Stopped || !Item.IsInstalled || !IsCurrent())
                                return;
                        }
                        // The file's progress is refreshed before each try, so a file that
                        // finished elsewhere, such as in the resume pass, is not downloaded again.
                        DownloadService.RefreshFileProgress(file);
                        if (file.Completed)
                            return;
                        // The disk-full counter starts again at zero on every outer restart.
                        int diskAttempt = 0;
                        bool restart = false;
                        while (diskAttempt < MaxDiskRetryAttempts)
                        {
                            lock (StopLock)
                            {
                                if (Stopped || !Item.IsInstalled || !IsCurrent())
                                    return;
                            }
                            int failureKind = 0;
                            try
                            {
                                // A Downloaded result returns without the hash check below; the
                                // check runs only when another result still leaves the file
                                // complete on disk.
                                DownloadService.DownloadResult result = await Service.DownloadFileAsync(file, ProgressCallback).ConfigureAwait(false);
                                if (result == DownloadService.DownloadResult.Downloaded)
                                    return;
                                DownloadService.RefreshFileProgress(file);
                                if (file.Completed)
                                {
                                    // When a manifest entry with a SHA-256 value exists for this
                                    // file, the result is applied through FileVerifier with at
                                    // most VerifySlots checks running at once.
                                    if (FileVerifier.HasManifestFiles(Data))
                                    {
                                        FileManifestEntry entry = FileVerifier.FindManifestEntry(Data.Files, file.FileName);
                                        if (entry != null && !string.IsNullOrWhiteSpace(entry.Sha256))
                                        {
                                            await VerifySlots.WaitAsync().ConfigureAwait(false);
                                            try
                                            {
                                                FileVerifier.ApplyVerificationResult(file.FileSavePath, entry);
                                            }
                                            finally
                                            {
                                                VerifySlots.Release();
                                            }
                                        }
                                    }
                                    return;
                                }
                                attempt++;
                                if (attempt > MaxRetryAttempts)
                                {
                                    MarkDownloadFinished(1);
                                    return;
                                }
                                // The backoff doubles from 1 s: attempts 1 to 5 wait 1000, 2000,
                                // 4000, 8000 and 16000 ms, and the 30 s cap is never reached
                                // because attempt 6 stops the run first.
                                int delay = Math.Min(30000, (int)Math.Pow(2d, Math.Min(attempt, 6)) * 500);
                                if (IsCurrent())
                                    Item.SetStatusTexts(StringTable.LocalizedText613() + (delay / 1000d).ToString(StringTable.LocalizedText614()) + StringTable.LocalizedText615() + attempt + StringTable.LocalizedText54() + MaxRetryAttempts + StringTable.LocalizedText616(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
                                await Task.Delay(delay).ConfigureAwait(false);
                                restart = true;
                                break;
                            }
                            catch (Exception ex) when (DownloadService.IsDiskFullException(ex))
                            {
                                failureKind = 1;
                            }
                            catch (Exception ex) when (DownloadService.IsFileInUseException(ex))
                            {
                                Logger.Log(StringTable.LocalizedText617() + Data.ProductId + StringTable.LocalizedText618() + file.FileName + StringTable.LocalizedText6() + ex.Message, false);
                                MarkDownloadFinished(4);
                                return;
                            }
                            catch (Exception ex) when (DownloadService.IsRetryableException(ex))
                            {
                                failureKind = 2;
                            }
                            catch (Exception)
                            {
                                Item.ShowMessageDialog(StringTable.LocalizedText619() + file.FileName + StringTable.LocalizedText620());
                                MarkDownloadFinished(3);
                                return;
                            }
                            // A full disk retries the same file after 400 ms times the attempt
                            // number: 400, 800 and so on up to 2800 ms for the seventh. The eighth
                            // failure shows a dialog and stops the run with reason 2.
                            if (failureKind == 1)
                            {
                                diskAttempt++;
                                if (diskAttempt >= MaxDiskRetryAttempts)
                                {
                                    Item.ShowMessageDialog(StringTable.LocalizedText621() + file.FileName);
                                    MarkDownloadFinished(2);
                                    return;
                                }
                                if (IsCurrent())
                                    Item.SetStatusTexts(StringTable.LocalizedText622() + (400 * diskAttempt / 1000d).ToString(StringTable.LocalizedText614()) + StringTable.LocalizedText615() + diskAttempt + StringTable.LocalizedText54() + MaxDiskRetryAttempts + StringTable.LocalizedText616(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
                                await Task.Delay(400 * diskAttempt).ConfigureAwait(false);
                            }
                            else if (failureKind == 2)
                            {
                                // Transient errors use the same counter and backoff as incomplete
                                // results, then restart the outer loop.
                                attempt++;
                                if (attempt > MaxRetryAttempts)
                                {
                                    MarkDownloadFinished(1);
                                    return;
                                }
                                int delay = Math.Min(30000, (int)Math.Pow(2d, Math.Min(attempt, 6)) * 500);
                                if (IsCurrent())
                                    Item.SetStatusTexts(StringTable.LocalizedText613() + (delay / 1000d).ToString(StringTable.LocalizedText614()) + StringTable.LocalizedText615() + attempt + StringTable.LocalizedText54() + MaxRetryAttempts + StringTable.LocalizedText616(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18(), StringTable.LocalizedText18());
                                await Task.Delay(delay).ConfigureAwait(false);
                                restart = true;
                                break;
                            }
                        }
                        // Leaving the inner loop without a restart request ends this file.
                        if (!restart)
                            return;
                    }
                }
                finally
                {
                    // Released on every exit, including returns from inside the loops.
                    DownloadSlots.Release();
                }
            }
        }

        /// <summary>
        /// Tells ApplyInstallPlanAsync what to do after a repair: Deferred sets the item's
        /// PendingReinstallFlag, and any other value calls InvokeCompleteInstall at once.
        /// RunTorrentInstallAsync always passes Deferred, and the install flow hands Immediate to
        /// StartDownloadTaskAsync.
        /// </summary>
        internal enum ManifestCheckMode
        {
            Deferred = 0,
            Immediate = 1,
            Manual = 2,
        }
    }
}
