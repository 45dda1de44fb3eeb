/*
 * Uninstalls one product. RunRemovalAsync loads the product catalog if needed, checks that the
 * product is installed and not running, and asks for confirmation; it then resolves a trusted
 * removal manifest and hands it to ScatterRemoveCore. The exit code is cast to a DownloadState.
 * Only a finished removal whose install directory was scheduled for delayed deletion becomes Idle,
 * which clears the product's stored state, stops the web start service and runs the request's
 * callback. Because the awaits use ConfigureAwait(false), dialogs go through ShowMessage and
 * InvokeOnUi, which skip output for quiet requests and marshal to the WPF dispatcher. The flow
 * reads and writes shared AppState (catalog, config, session).
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Core;
using CalreZa.Dialogs;
using CalreZa.Models;
using DORROLIX.Shared.ScatterRemove;
using Localization;

namespace App;

/// <summary>
/// 移除流程：確認產品已安裝且未執行，取得可信任的移除清單後交由 scatter 移除，並清除本地狀態。
/// </summary>
internal static class ScatterUninstallFlow
{
    /// <summary>
    /// Early exits each return a fixed state: a blank ID, an unresolved manifest or an exception
    /// give Cancelled; not installed gives Queued; a running instance gives Failed; a declined
    /// confirmation gives Running; full success gives Idle. Other states come straight from the
    /// removal's exit code.
    /// </summary>
    public static async Task<DownloadState> RunRemovalAsync(LaunchRequest request)
    {
        // Routes the removal library's log output into this app's Logger; the static hook is
        // reassigned on every call.
        ScatterRemoveLog.Write = message => Logger.Log(message, false);
        // A null ProductId falls back to LocalizedText18, and a whitespace-only ID trims to empty
        // and is rejected below.
        string targetProductId = request.ProductId?.Trim() ?? StringTable.LocalizedText18();
        if (string.IsNullOrEmpty(targetProductId))
        {
            Logger.Log(StringTable.LocalizedText542(), false);
            return DownloadState.Cancelled;
        }

        try
        {
            // Catalog loading swallows its own errors, so a failed fetch just leaves productInfo
            // null below.
            await LoadCatalogAsync().ConfigureAwait(false);

            // Each lookup may yield null; the product still counts as installed if any one of the
            // catalog, config or ARP registry signals it.
            ProductInfo? productInfo = AppState.ProductCatalog?.Products?.FirstOrDefault(p => p.ProductId == targetProductId);
            ProductSetting? setting = AppState.Config.Products.FirstOrDefault(p => p.ProductID == targetProductId);
            ProductData? productData = AppState.ProductEntries?.FirstOrDefault(p => p.ProductId == targetProductId);
            bool registered = ScatterArpRegistry.Exists(targetProductId);

            // When none of the three signals says installed, the user is informed and Queued is
            // returned without removing anything.
            if (!IsScatterInstalled(productInfo, setting, registered))
            {
                Logger.Log(StringTable.LocalizedText543() + targetProductId, false);
                if (registered)
                {
                    ScatterArpRegistry.TryUnregister(targetProductId);
                }

                ShowMessage(request, StringTable.LocalizedText544(), StringTable.LocalizedText163());
                return DownloadState.Queued;
            }

            // The display name prefers the product data's name, then the ARP display name, then a
            // generic localized label.
            string displayName = productData?.ProductName
                ?? ScatterArpRegistry.TryGetDisplayName(targetProductId)
                ?? StringTable.LocalizedText414();

            // A running instance of the product blocks removal and returns Failed.
            if (SingleInstance.IsRunning(targetProductId))
            {
                Logger.Log(StringTable.LocalizedText545() + targetProductId, false);
                ShowMessage(request, StringTable.LocalizedText546(), StringTable.LocalizedText547());
                return DownloadState.Failed;
            }

            // Quiet wins over confirmation: a quiet request never prompts, even with confirmation
            // on. Any dialog result other than OK returns Running with nothing changed.
            if (request.IsConfirmRemoval() && !request.IsQuiet()
                && InvokeOnUi(() => CustomMessageBox.Show(
                    StringTable.LocalizedText539() + displayName + StringTable.LocalizedText540(),
                    StringTable.LocalizedText417(),
                    true,
                    request.GetOwnerWindow())) != AppDialogResult.OK)
            {
                return DownloadState.Running;
            }

            // Null means no trusted manifest was found and none could be built, so nothing is
            // removed.
            ScatterRemoveManifest? manifest = ResolveManifest(targetProductId, setting, productData, productInfo, registered);
            if (manifest is null)
            {
                ShowMessage(request, StringTable.LocalizedText548(), StringTable.LocalizedText163());
                return DownloadState.Cancelled;
            }

            // The single-instance hold is released and the session reset, followed by a 200 ms
            // pause before removal starts.
            SingleInstance.ReleaseIfOwned(targetProductId);
            AppState.ResetSession();
            await Task.Delay(200).ConfigureAwait(false);

            // DeleteMode stays at its default and the downloader pipe is not notified. The
            // manifest's install location doubles as the embedded exe directory.
            ScatterRemoveExitCode exitCode = await ScatterRemoveCore.ExecuteAsync(new ScatterRemoveOptions
            {
                Manifest = manifest,
                Quiet = request.IsQuiet(),
                ExpectedProductId = targetProductId,
                CommandLineProductId = targetProductId,
                EmbeddedExeDirectory = manifest.InstallLocation,
                DeleteMode = default,
                NotifyDownloaderPipe = false
            }).ConfigureAwait(false);
            // The cast keeps the numeric value, so each exit code maps to the DownloadState member
            // with the same number; for example, exit code 3 becomes (DownloadState)3.
            DownloadState result = ToDownloadState(exitCode);

            // Only a finished removal with an install location whose delayed delete was scheduled
            // successfully is promoted to Idle; a finished removal without that stays Finished.
            if (result == DownloadState.Finished
                && !string.IsNullOrWhiteSpace(manifest.InstallLocation)
                && ScatterRemoveCore.ScheduleDelayedDirectoryDeletePublic(manifest.InstallLocation) == ScatterRemoveExitCode.Success)
            {
                Logger.Log(StringTable.LocalizedText549() + targetProductId, false);
                result = DownloadState.Idle;
            }

            // Idle and Running produce no message. Any other unlisted state shows its numeric
            // value, which equals the original exit code.
            if (result == DownloadState.Paused)
            {
                ShowMessage(request, StringTable.LocalizedText193(), StringTable.LocalizedText194());
            }
            else if (result == DownloadState.Finished)
            {
                ShowMessage(request, StringTable.LocalizedText202(), StringTable.LocalizedText163());
            }
            else if (result != DownloadState.Idle && result != DownloadState.Running)
            {
                ShowMessage(
                    request,
                    StringTable.LocalizedText550() + (int)result + StringTable.LocalizedText551(),
                    StringTable.LocalizedText163());
            }

            // Everything after this runs only for the Idle outcome.
            if (result != DownloadState.Idle)
            {
                return result;
            }

            // The setting may have been null at the start, so it is looked up again in the config
            // before clearing.
            if (setting is null)
            {
                setting = AppState.Config.Products.FirstOrDefault(p => p.ProductID == targetProductId);
            }

            // Both clears are skipped if no setting exists for the product.
            setting?.ClearScatterClientState();
            setting?.ClearManifestSha256Trust();

            // A failure to stop the service is only logged, so it cannot turn a completed removal
            // into Cancelled through the outer catch.
            try
            {
                WebStartLauncher.StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText408() + ex.Message, false);
            }

            // The callback runs synchronously on the UI thread. An exception from it reaches the
            // outer handler and is reported as Cancelled.
            Action? callback = request.GetCallback();
            if (callback is not null)
            {
                InvokeOnUi(callback);
            }

            Logger.Log(StringTable.LocalizedText552() + targetProductId, false);
            return DownloadState.Idle;
        }
        catch (Exception ex)
        {
            // Any exception from the steps above is logged, shown unless quiet, and reported as
            // Cancelled.
            Logger.Log(StringTable.LocalizedText369() + targetProductId + StringTable.LocalizedText6() + ex.Message, false);
            ShowMessage(request, StringTable.LocalizedText405() + ex.Message, StringTable.LocalizedText163());
            return DownloadState.Cancelled;
        }
    }

    /// <summary>
    /// Deletes the directory right away instead of scheduling it, and turns any non-success exit
    /// code into an IOException that callers must handle.
    /// </summary>
    internal static async Task DeleteInstallDirectoryAsync(string directoryPath)
    {
        ScatterRemoveExitCode exitCode = await ScatterRemoveCore.DeleteDirectoryImmediateAsync(directoryPath).ConfigureAwait(false);
        if (exitCode != ScatterRemoveExitCode.Success)
        {
            throw new IOException(StringTable.LocalizedText541());
        }
    }

    /// <summary>
    /// Tries sources in order: the manifest at the setting's save path if trusted, then one built
    /// from product data, then the manifest at the ARP install location if trusted, then a built
    /// one for registered products. For example, an untrusted save-path manifest plus available
    /// product data yields a built manifest without ever reading the registry location.
    /// </summary>
    private static ScatterRemoveManifest? ResolveManifest(
        string productId,
        ProductSetting? setting,
        ProductData? productData,
        ProductInfo? productInfo,
        bool registered)
    {
        if (setting != null && !string.IsNullOrWhiteSpace(setting.FileSavePath))
        {
            string savePath = setting.FileSavePath;
            if (ScatterRemoveManifest.TryRead(savePath, out ScatterRemoveManifest? savedManifest)
                && savedManifest is not null
                && ScatterRemoveManifestGuard.IsTrusted(savedManifest, productId, savePath))
            {
                return savedManifest;
            }

            // Reached when the saved manifest is missing or untrusted; building here returns
            // before the registry lookup below.
            if (productData != null)
            {
                return ManifestFactory.BuildManifest(
                    productId,
                    productData,
                    setting,
                    productInfo?.ServiceCode ?? StringTable.LocalizedText18(),
                    productInfo?.ServiceRegion ?? StringTable.LocalizedText18());
            }
        }

        // Reached when there is no save path, or the save-path manifest failed and no product data
        // exists.
        string? installLocation = ScatterArpRegistry.TryGetInstallLocation(productId);
        if (!string.IsNullOrWhiteSpace(installLocation)
            && ScatterRemoveManifest.TryRead(installLocation, out ScatterRemoveManifest? registryManifest)
            && registryManifest is not null
            && ScatterRemoveManifestGuard.IsTrusted(registryManifest, productId, installLocation))
        {
            return registryManifest;
        }

        // As a last resort, a manifest is built only for ARP-registered products that have both a
        // setting and product data.
        if (registered && setting != null && productData != null)
        {
            return ManifestFactory.BuildManifest(
                productId,
                productData,
                setting,
                productInfo?.ServiceCode ?? StringTable.LocalizedText18(),
                productInfo?.ServiceRegion ?? StringTable.LocalizedText18());
        }

        return null;
    }

    private static DownloadState ToDownloadState(ScatterRemoveExitCode exitCode)
    {
        return (DownloadState)exitCode;
    }

    /// <summary>
    /// Any one signal is enough: catalog install mode 1, a completed scatter install registration
    /// in the setting, or an ARP registry entry.
    /// </summary>
    private static bool IsScatterInstalled(ProductInfo? productInfo, ProductSetting? setting, bool registered)
    {
        if (productInfo != null && productInfo.InstallMode == 1)
        {
            return true;
        }

        if (setting?.ScatterInstallRegistryCompleted == true)
        {
            return true;
        }

        if (registered)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fetches the product list only when the catalog is missing or empty. The blocking
    /// GetProductList runs on the thread pool, a null result leaves the catalog unchanged, and
    /// errors are logged and swallowed.
    /// </summary>
    private static async Task LoadCatalogAsync()
    {
        if (AppState.ProductCatalog?.Products != null && AppState.ProductCatalog.Products.Count > 0)
        {
            return;
        }

        try
        {
            WebStartParaModel parameters = WebStartLauncher.CreateWebStartParams();
            var service = new DownloadService(parameters.Region);
            var result = await Task.Run(() => service.GetProductList()).ConfigureAwait(false);
            if (result.Item1 != null)
            {
                AppState.ProductCatalog = result.Item1;
            }
        }
        catch (Exception ex)
        {
            Logger.Log(StringTable.LocalizedText553() + ex.Message, false);
        }
    }

    /// <summary>
    /// Quiet requests suppress every message, including errors.
    /// </summary>
    private static void ShowMessage(LaunchRequest request, string message, string caption = "訊息")
    {
        if (request.IsQuiet())
        {
            return;
        }

        InvokeOnUi(() => CustomMessageBox.Show(message, caption, false, request.GetOwnerWindow()));
    }

    /// <summary>
    /// Runs inline when there is no WPF application dispatcher or the caller is already on the UI
    /// thread; otherwise Dispatcher.Invoke blocks the calling thread until the action finishes.
    /// </summary>
    private static void InvokeOnUi(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    /// <summary>
    /// Uses the same marshaling as the Action overload but returns the function's result, which the
    /// confirmation dialog needs.
    /// </summary>
    private static T InvokeOnUi<T>(Func<T> func)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return func();
        }

        return dispatcher.Invoke(func);
    }
}
