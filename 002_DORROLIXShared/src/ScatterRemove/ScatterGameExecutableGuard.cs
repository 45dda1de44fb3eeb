/*
 * Decides whether a game installed under a download root is still running, so that removal can be
 * refused. TryGetRunningGameBlockReason runs three checks in order and stops at the first hit: the
 * main exe at its exact path, a RestartManager scan of the whole root, and same-named exes running
 * from another path under the root. Processes are found by name first and then matched by full
 * image path. That path is read from MainModule or, when reading it throws, through kernel32.
 * Where a check catches a failure or times out, it reports not running.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DORROLIX.Shared.ScatterRemove;

using Process = System.Diagnostics.Process;

/// <summary>移除前偵測遊戲仍在執行。</summary>
public static class ScatterGameExecutableGuard
{
    /// <summary>
    /// OpenProcess, CloseHandle and QueryFullProcessImageName give a second way to read a process's
    /// exe path when Process.MainModule cannot be read.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr hProcess,
        uint dwFlags,
        StringBuilder lpExeName,
        ref uint lpdwSize);

    /// <summary>
    /// In milliseconds. Bounds both the RestartManager scan and the same-name process check under
    /// the install path.
    /// </summary>
    private const int FileInUseCheckTimeoutMs = 3000;

    /// <summary>
    /// Limited-query access right. QueryFullProcessImageName needs no more than this, and it can be
    /// granted for more processes than full query access.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>下載根目錄 + 相對路徑組成的完整路徑。</summary>
    public static string GetExecutableFullPath(string? saveRoot, string? relativePathFromDownloadRoot)
    {
        // If either part is missing, the result is an empty string, which IsExecutableRunning
        // treats as not running.
        if (string.IsNullOrWhiteSpace(saveRoot) || string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
            return string.Empty;

        // Forward slashes become the platform separator and leading separators are dropped, so
        // Path.Combine does not treat the relative part as rooted and discard saveRoot. Example:
        // root "D:\Games\X\" with "/bin/Game.exe" gives "D:\Games\X\bin\Game.exe".
        var normalized = relativePathFromDownloadRoot
            .Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(saveRoot.TrimEnd(Path.DirectorySeparatorChar), normalized));
    }

    /// <summary>指定 exe 是否已在執行（同一完整路徑）。</summary>
    public static bool IsExecutableRunning(string? fullPathToExe)
    {
        // If the file does not exist, the exe is reported as not running without looking at
        // processes.
        if (string.IsNullOrWhiteSpace(fullPathToExe) || !File.Exists(fullPathToExe))
            return false;

        var targetFull = Path.GetFullPath(fullPathToExe);
        // GetProcessesByName expects the name without its extension, e.g. "Game" for "Game.exe".
        // Each match is then compared by full path, so a same-named exe elsewhere does not count.
        var baseName = Path.GetFileNameWithoutExtension(targetFull);
        if (string.IsNullOrEmpty(baseName))
            return false;

        foreach (var process in Process.GetProcessesByName(baseName))
        {
            try
            {
                if (IsProcessImagePath(process, targetFull))
                    return true;
            }
            finally
            {
                // Every Process returned by GetProcessesByName is disposed, including the one that
                // triggers the early return.
                try { process.Dispose(); } catch { /* ignore */ }
            }
        }

        return false;
    }

    /// <summary>主 exe（WorkshopPath）是否仍在執行。</summary>
    public static bool ShouldBlockForRunningMainExe(
        string? saveRoot,
        string? relativePathFromDownloadRoot)
    {
        if (string.IsNullOrWhiteSpace(saveRoot) || string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
            return false;

        string fullRoot;
        try
        {
            // Trailing separators are trimmed before normalising. A root that GetFullPath rejects
            // means no block rather than an exception.
            fullRoot = Path.GetFullPath(
                saveRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch
        {
            return false;
        }

        return IsExecutableRunning(GetExecutableFullPath(fullRoot, relativePathFromDownloadRoot));
    }

    /// <summary>主 exe（WorkshopPath）是否仍在執行。</summary>
    public static bool ShouldBlockForRunningGame(
        string? saveRoot,
        string? relativePathFromDownloadRoot) =>
        ShouldBlockForRunningMainExe(saveRoot, relativePathFromDownloadRoot);

    /// <summary>主 exe 執行中、RestartManager 偵測到占用、或安裝路徑下同名 exe 執行中時禁止移除。</summary>
    public static bool TryGetRunningGameBlockReason(
        string? saveRoot,
        string? relativePathFromDownloadRoot,
        out RunningGameBlockReason reason)
    {
        // reason stays None whenever the method returns false.
        reason = RunningGameBlockReason.None;
        if (string.IsNullOrWhiteSpace(saveRoot))
            return false;

        string fullRoot;
        try
        {
            fullRoot = Path.GetFullPath(
                saveRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch
        {
            return false;
        }

        // Without a relative path, the first and third checks are skipped and only the
        // RestartManager scan can block.
        if (string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
            ScatterRemoveLog.Write("[移除] 略過主 exe：WorkshopPath 為空");

        if (!string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
        {
            var mainExePath = GetExecutableFullPath(fullRoot, relativePathFromDownloadRoot);
            var mainExeRunning = IsExecutableRunning(mainExePath);
            ScatterRemoveLog.Write(
                $"[移除] 主 exe「{mainExePath}」 存在={File.Exists(mainExePath)} 執行中={mainExeRunning}");

            if (mainExeRunning)
            {
                reason = RunningGameBlockReason.MainExe;
                return true;
            }
        }

        // Scans the whole root, not only the main exe, through ScatterRestartManagerFileScan with
        // the shared timeout.
        var restartManagerBlocked = HasRestartManagerRunningGameInRoot(fullRoot);
        ScatterRemoveLog.Write(
            $"[移除] RestartManager「{fullRoot}」 執行中={restartManagerBlocked}");
        if (restartManagerBlocked)
        {
            reason = RunningGameBlockReason.RestartManager;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
        {
            // On timeout RunWithTimeout returns false, so a slow process scan lets removal go
            // ahead instead of blocking it.
            var underInstall = RunWithTimeout(
                () => HasGameExeRunningUnderInstallPath(fullRoot, relativePathFromDownloadRoot),
                FileInUseCheckTimeoutMs);
            ScatterRemoveLog.Write($"[移除] 安裝路徑下子 exe 執行中={underInstall}");
            if (underInstall)
            {
                reason = RunningGameBlockReason.UnderInstallPath;
                return true;
            }
        }

        return false;
    }

    private static bool IsProcessImagePath(Process process, string targetFullPath)
    {
        var imagePath = TryGetExecutablePath(process);
        if (string.IsNullOrEmpty(imagePath))
            return false;

        try
        {
            // Paths are normalised and compared with case-insensitive ordinal comparison, matching
            // how Windows treats paths.
            return string.Equals(
                Path.GetFullPath(imagePath),
                targetFullPath,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string? TryGetExecutablePath(Process process)
    {
        try
        {
            // MainModule can throw, e.g. when the caller lacks access to the process, and the
            // catch then falls back to the pid-based query. A null MainModule returns null without
            // the fallback.
            return process.MainModule?.FileName;
        }
        catch
        {
            return TryGetProcessPathByPid(process.Id);
        }
    }

    private static string? TryGetProcessPathByPid(int pid)
    {
        var processHandle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (processHandle == IntPtr.Zero)
            return null;

        try
        {
            // The size 1024 is passed in characters. On success the call writes the path and sets
            // bufferSize to its length. A longer path makes the call fail, which yields null.
            var buffer = new StringBuilder(1024);
            var bufferSize = (uint)buffer.Capacity;
            return QueryFullProcessImageName(processHandle, 0, buffer, ref bufferSize)
                ? buffer.ToString()
                : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // After a successful OpenProcess, the handle is closed on every path.
            CloseHandle(processHandle);
        }
    }

    private static bool RunWithTimeout(Func<bool> action, int timeoutMs)
    {
        try
        {
            // Task.Run puts the check on the thread pool. If the wait times out, the task keeps
            // running unobserved and the result is false. Exceptions surface through Wait or
            // Result and are caught as false.
            var task = Task.Run(action);
            if (!task.Wait(timeoutMs))
                return false;
            return task.Result;
        }
        catch
        {
            return false;
        }
    }

    private static bool HasRestartManagerRunningGameInRoot(string fullRoot)
    {
        try
        {
            return ScatterRestartManagerFileScan.HasInstalledGameFileInUseInFolder(
                fullRoot,
                FileInUseCheckTimeoutMs);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>安裝路徑下與主 exe 同名、但路徑不同的 exe 正在執行。</summary>
    private static bool HasGameExeRunningUnderInstallPath(string fullRoot, string relativePathFromDownloadRoot)
    {
        var mainExePath = GetExecutableFullPath(fullRoot, relativePathFromDownloadRoot);
        if (string.IsNullOrWhiteSpace(mainExePath))
            return false;

        var baseName = Path.GetFileNameWithoutExtension(mainExePath);
        if (string.IsNullOrEmpty(baseName))
            return false;

        // The trailing separator keeps a sibling folder such as "...\X2" from matching the root
        // "...\X".
        var rootPrefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar;

        foreach (var process in Process.GetProcessesByName(baseName))
        {
            try
            {
                var imagePath = TryGetExecutablePath(process);
                if (!IsGameExeUnderInstallPath(imagePath, rootPrefix, fullRoot))
                    continue;

                // The main exe itself is skipped here because the first check already covers it.
                // Only another copy with the same name under the root counts.
                if (string.Equals(Path.GetFullPath(imagePath!), Path.GetFullPath(mainExePath), StringComparison.OrdinalIgnoreCase))
                    continue;

                return true;
            }
            finally
            {
                try { process.Dispose(); } catch { /* ignore */ }
            }
        }

        return false;
    }

    private static bool IsGameExeUnderInstallPath(string? exePath, string rootPrefix, string installRoot)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            return false;

        string fullExe;
        try
        {
            fullExe = Path.GetFullPath(exePath);
        }
        catch
        {
            return false;
        }

        if (!fullExe.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // The remover exe at the root is excluded, so the tool cannot block on itself if it has
        // the game's name.
        var removerExePath = Path.Combine(installRoot, ScatterRemoveConstants.ExecutableFileName);
        if (string.Equals(fullExe, Path.GetFullPath(removerExePath), StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }
}
