/*
 * Removes an installed copy. First it checks the manifest's ProductId against the command line,
 * the trusted install path and the uninstall registry entry, and it refuses while a download or
 * the game is running. After these checks it unregisters the uninstall entry, removes shortcuts
 * and registry values, and optionally notifies the downloader. Last, it deletes the folder either
 * at once or through a delayed cmd process. Each refusal has its own exit code, and an exception
 * after the checks becomes Error.
 */
using System.Diagnostics;
using System.IO;
using DORROLIX.Shared.ScatterRemove.Shortcuts;

namespace DORROLIX.Shared.ScatterRemove;

using Process = System.Diagnostics.Process;

/// <summary>Scatter 複本移除流程（可獨立執行檔呼叫）。</summary>
public static partial class ScatterRemoveCore
{
    public static async Task<ScatterRemoveExitCode> ExecuteAsync(ScatterRemoveOptions options)
    {
        var manifest = options.Manifest;
        // The trimmed ProductId is used for every later comparison and log line.
        var productId = manifest.ProductId?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(productId))
        {
            ScatterRemoveLog.Write("[DORROLIXScatterRemove] 無法移除：ProductId 為空。");
            return ScatterRemoveExitCode.Error;
        }

        // Checked only when a command-line id was given. The comparison ignores case.
        if (!string.IsNullOrWhiteSpace(options.CommandLineProductId) &&
            !string.Equals(options.CommandLineProductId.Trim(), productId, StringComparison.OrdinalIgnoreCase))
        {
            ScatterRemoveLog.Write(
                $"[DORROLIXScatterRemove] 拒絕移除：manifest ProductId「{productId}」與命令列不一致：{options.CommandLineProductId}");
            return ScatterRemoveExitCode.ManifestMismatch;
        }

        if (!ScatterRemoveManifestGuard.TryResolveTrustedInstallPath(
                options.EmbeddedExeDirectory, manifest, out var fullPath) ||
            string.IsNullOrEmpty(fullPath))
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 拒絕移除：安裝路徑不可信。ProductId={productId}");
            return ScatterRemoveExitCode.Error;
        }

        var arpProductId = ScatterArpRegistry.TryGetProductIdForInstallLocation(fullPath);
        // ExpectedProductId is used when it is set. Otherwise TryValidateProductId compares the
        // command-line id against the manifest and the uninstall entry.
        var expectedProductId = !string.IsNullOrWhiteSpace(options.ExpectedProductId)
            ? options.ExpectedProductId
            : options.CommandLineProductId;

        if (!ScatterRemoveManifestGuard.TryValidateProductId(manifest, expectedProductId, arpProductId))
            return ScatterRemoveExitCode.ManifestMismatch;

        if (!options.SkipDownloadLockCheck && ScatterDownloadSessionLock.IsActiveForProduct(productId))
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 下載進行中，無法移除：{productId}");
            return ScatterRemoveExitCode.BlockedByActiveDownload;
        }

        var runningCheck = TryBlockWhileGameRunning(options, fullPath, manifest, productId);
        if (runningCheck is { } blocked)
            return blocked;

        try
        {
            // The running-game check is repeated right before the first destructive step, so a
            // game started after the first check still blocks removal.
            runningCheck = TryBlockWhileGameRunning(options, fullPath, manifest, productId);
            if (runningCheck is { } blockedAgain)
                return blockedAgain;

            // Registry, shortcut and notification cleanup happen before the folder check, so they
            // run even when the folder is already gone.
            ScatterArpRegistry.TryUnregister(productId);
            ScatterShortcutRemover.RemoveFromIni(fullPath);
            ScatterBeanfunRegistry.TryClear(manifest);

            if (options.NotifyDownloaderPipe)
                DownloaderPipeNotify.TryNotifyScatterRemoved(productId, options.Quiet);

            if (!Directory.Exists(fullPath))
            {
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 安裝資料夾不存在，要求移除桌面快捷：{productId}");
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] Scatter 複本移除完成：{productId}");
                return ScatterRemoveExitCode.Success;
            }

            // DelayedSelfDelete hands deletion to a separate cmd process, because the remover's
            // own bundle is copied into this folder. The other mode deletes the folder here and
            // awaits the result.
            var deleteResult = options.DeleteMode == ScatterRemoveDeleteMode.DelayedSelfDelete
                ? ScheduleDelayedDirectoryDelete(fullPath)
                : await DeleteDirectoryImmediateAsync(fullPath).ConfigureAwait(false);

            if (deleteResult != ScatterRemoveExitCode.Success)
                return deleteResult;

            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] Scatter 複本移除完成：{productId}");
            return ScatterRemoveExitCode.Success;
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 移除例外：ProductId={productId} — {ex.Message}");
            return ScatterRemoveExitCode.Error;
        }
    }

    private static ScatterRemoveExitCode? TryBlockWhileGameRunning(
        ScatterRemoveOptions options,
        string fullPath,
        ScatterRemoveManifest manifest,
        string productId)
    {
        if (options.SkipRunningGameCheck)
            return null;

        if (!ScatterGameExecutableGuard.TryGetRunningGameBlockReason(
                fullPath,
                manifest.GameExecutableFileName,
                out var blockReason))
        {
            return null;
        }

        ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 遊戲執行中，無法移除：{productId}，原因：{blockReason}");
        return ScatterRemoveExitCode.BlockedByRunningGame;
    }

    public static ScatterRemoveExitCode ScheduleDelayedDirectoryDeletePublic(string installPath) =>
        ScheduleDelayedDirectoryDelete(installPath);

    private static ScatterRemoveExitCode ScheduleDelayedDirectoryDelete(string installPath)
    {
        try
        {
            // A double quote would end the quoted argument early, and % triggers cmd variable
            // expansion. Paths containing either are therefore refused before the command line is
            // built.
            if (installPath != null && installPath.IndexOfAny(new[] { '"', '%' }) >= 0)
            {
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 排程延遲刪除失敗：路徑含不允許的字元：{installPath}");
                return ScatterRemoveExitCode.DeleteFailed;
            }

            var quotedPath = "\"" + installPath + "\"";
            // ping -n 4 waits about three seconds, one per echo after the first. This gives the
            // calling process time to exit before rmdir /s /q removes the tree without prompting.
            var delayArgs = "/c ping 127.0.0.1 -n 4 && rmdir /s /q " + quotedPath;

            var delayInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = delayArgs,
                CreateNoWindow = true,
                UseShellExecute = false,
            };

            // Only the Process object is disposed; cmd keeps running. Success here means the
            // deletion was scheduled, not that it finished.
            Process.Start(delayInfo)?.Dispose();
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 已排程延遲刪除：{installPath}");
            return ScatterRemoveExitCode.Success;
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 排程延遲刪除失敗：{ex.Message}");
            return ScatterRemoveExitCode.DeleteFailed;
        }
    }
}
