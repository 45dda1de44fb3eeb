/*
 * Decides whether deleting an install folder must wait because something is still running from it.
 * TryGetRunningGameBlockReason runs three checks in order and stops at the first hit. First, is
 * the manifest's main executable running, matched by process name and then by full image path?
 * Second, does RestartManagerNative.IsDirectoryInUse report the folder in use? Third, is another
 * process with the main executable's name running from elsewhere under the folder? That third
 * check runs on a background task with a timeout. Process image paths come from MainModule,
 * falling back to OpenProcess plus QueryFullProcessImageName when MainModule throws. A third check
 * that times out or fails counts as "not running".
 */
using Launcher;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace DORROLIX.Shared.ScatterRemove
{
    /// <summary>
    /// 偵測已安裝之遊戲主程式或安裝目錄內之程序是否仍在執行；仍在執行時刪除將無法完成。
    /// </summary>
    public static class ScatterGameExecutableGuard
    {
        /// <summary>單一偵測步驟最長逾時（毫秒）；逾時則略過該步驟。</summary>
        private const int RunningPhaseTimeoutMs = 3000;
        /// <summary>
        /// This is the limited-query access right requested from OpenProcess, enough for
        /// QueryFullProcessImageName.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        public static string GetExecutableFullPath(string saveRoot, string relativePathFromDownloadRoot)
        {
            if (string.IsNullOrWhiteSpace(saveRoot) || string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
                return string.Empty;
            // Forward slashes are converted and leading separators stripped, so Path.Combine does
            // not treat the relative part as rooted. For example, root "D:\G\" with
            // "/bin/game.exe" becomes "D:\G\bin\game.exe".
            string rel = relativePathFromDownloadRoot.Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.Combine(saveRoot.TrimEnd(Path.DirectorySeparatorChar), rel));
        }

        public static bool IsExecutableRunning(string fullPathToExe)
        {
            // An executable that is no longer on disk is reported as not running.
            if (string.IsNullOrWhiteSpace(fullPathToExe) || !File.Exists(fullPathToExe))
                return false;
            string targetFull = Path.GetFullPath(fullPathToExe);
            string processName = Path.GetFileNameWithoutExtension(targetFull);
            if (string.IsNullOrEmpty(processName))
                return false;

            // Candidates are narrowed by process name (file name without extension); the full-path
            // comparison then rejects same-named programs in other folders.
            foreach (Process proc in Process.GetProcessesByName(processName))
            {
                try
                {
                    if (IsProcessImagePath(proc, targetFull))
                        return true;
                }
                finally
                {
                    // Each Process object is disposed in finally, including the one that produced
                    // a match.
                    try
                    {
                        proc.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            return false;
        }

        /// <summary>僅比對 <paramref name="relativePathFromDownloadRoot"/> 指向之主執行檔是否仍在執行。</summary>
        public static bool ShouldBlockForRunningMainExe(
            string saveRoot,
            string? relativePathFromDownloadRoot)
        {
            // Only the main-executable check runs here; there is no Restart Manager check and no
            // folder scan.
            if (string.IsNullOrWhiteSpace(saveRoot) || string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
                return false;
            string fullRoot;
            try
            {
                // Both separator kinds are trimmed before the root is resolved; a root that cannot
                // be resolved means "do not block".
                fullRoot = Path.GetFullPath(saveRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            catch
            {
                return false;
            }

            return IsExecutableRunning(GetExecutableFullPath(fullRoot, relativePathFromDownloadRoot));
        }

        public static bool ShouldBlockForRunningGame(
            string saveRoot,
            string? relativePathFromDownloadRoot)
        {
            // This delegates only to the main-executable check, not to the three-step check in
            // TryGetRunningGameBlockReason.
            return ShouldBlockForRunningMainExe(saveRoot, relativePathFromDownloadRoot);
        }

        public static bool TryGetRunningGameBlockReason(
            string saveRoot,
            string? relativePathFromDownloadRoot,
            out RunningGameBlockReason reason)
        {
            // The reason is reset first, so every false return reports None.
            reason = RunningGameBlockReason.None;
            if (string.IsNullOrWhiteSpace(saveRoot))
                return false;

            string fullRoot;
            try
            {
                fullRoot = Path.GetFullPath(saveRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            catch
            {
                return false;
            }

            // An empty relative path is logged, and both the first and third checks are skipped,
            // leaving only the Restart Manager check.
            if (string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
                ScatterRemoveLog.Write("Cannot match executable name: manifest.RelativeExePath is empty.");

            if (!string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
            {
                string mainExePath = GetExecutableFullPath(fullRoot, relativePathFromDownloadRoot!);
                bool mainExeRunning = IsExecutableRunning(mainExePath);
                ScatterRemoveLog.Write(
                    "Match executable name: " + mainExePath + " | under install path: " + File.Exists(mainExePath) +
                    " | is running: " + mainExeRunning);
                if (mainExeRunning)
                {
                    reason = RunningGameBlockReason.MainExe;
                    return true;
                }
            }

            // The Restart Manager check runs on the calling thread, with or without a relative
            // path.
            bool restartManagerBlocked = RestartManagerNative.IsDirectoryInUse(fullRoot);
            ScatterRemoveLog.Write(
                "Scan RM, folder: " + fullRoot + " | have any process have use it?: " + restartManagerBlocked);
            if (restartManagerBlocked)
            {
                reason = RunningGameBlockReason.RestartManager;
                return true;
            }

            if (!string.IsNullOrWhiteSpace(relativePathFromDownloadRoot))
            {
                // This step catches same-named processes that run from a different path under the
                // install root, such as a copy in a subfolder. It waits at most
                // RunningPhaseTimeoutMs, and a timeout counts as not blocked.
                bool underPathPhaseBlocked = RunExecutableGuardStepWithTimeout(
                    () => HasGameExeRunningUnderInstallPath(
                        fullRoot, relativePathFromDownloadRoot!),
                    RunningPhaseTimeoutMs);
                ScatterRemoveLog.Write(
                    "SearchUnderPath result: " + underPathPhaseBlocked);
                if (underPathPhaseBlocked)
                {
                    reason = RunningGameBlockReason.UnderInstallPath;
                    return true;
                }
            }

            reason = RunningGameBlockReason.None;
            return false;
        }

        private static bool IsProcessImagePath(Process process, string targetFull)
        {
            // When neither MainModule nor the API fallback yields a path, the process is treated
            // as not matching.
            string? path = TryGetProcessMainModulePath(process);
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                return string.Equals(Path.GetFullPath(path), targetFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>傳回程序之可執行檔完整路徑（MainModule 無法讀取時改以 Win32 API 查詢）；無則為 null。</summary>
        private static string? TryGetProcessMainModulePath(Process process)
        {
            try
            {
                // Reading MainModule can throw, for example when access is denied; the catch then
                // falls back to the handle-based query.
                return process.MainModule?.FileName;
            }
            catch
            {
                return TryGetProcessImagePathViaApi(process.Id);
            }
        }

        private static string? TryGetProcessImagePathViaApi(int processId)
        {
            IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (handle == IntPtr.Zero)
                return null;

            try
            {
                // A 1024-character buffer is used; size goes in as the capacity, and on success
                // the API updates it to the written length.
                var buffer = new StringBuilder(1024);
                uint size = (uint)buffer.Capacity;
                return QueryFullProcessImageName(handle, 0, buffer, ref size)
                    ? buffer.ToString()
                    : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The handle is closed on every path once OpenProcess has returned a non-zero
                // handle.
                CloseHandle(handle);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        /// <summary>
        /// 在背景執行單一偵測步驟並最長等待 <paramref name="timeoutMs"/>；逾時或發生例外則傳回 <c>false</c>。
        /// </summary>
        private static bool RunExecutableGuardStepWithTimeout(Func<bool> step, int timeoutMs)
        {
            try
            {
                Task<bool> task = Task.Run(step);
                // When Wait times out, the step is not stopped; it keeps running in the background
                // and its result is discarded.
                if (!task.Wait(timeoutMs))
                    return false;
                // If the step threw, Result rethrows it wrapped in an AggregateException, and the
                // catch turns that into false.
                return task.Result;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasGameExeRunningUnderInstallPath(
            string rootFull,
            string relativePathFromDownloadRoot)
        {
            string expectedExe = GetExecutableFullPath(rootFull, relativePathFromDownloadRoot);
            if (string.IsNullOrWhiteSpace(expectedExe))
                return false;

            string processName = Path.GetFileNameWithoutExtension(expectedExe);
            if (string.IsNullOrEmpty(processName))
                return false;

            // The prefix ends in a separator, so a root of "D:\G" does not match "D:\Game\x.exe".
            string prefix = rootFull.TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) +
                            Path.DirectorySeparatorChar;

            foreach (Process proc in Process.GetProcessesByName(processName))
            {
                try
                {
                    string? processPath = TryGetProcessMainModulePath(proc);
                    if (!IsProcessPathUnderInstallDir(processPath, prefix, rootFull))
                        continue;

                    // The main executable at its exact expected path is skipped here, because the
                    // first check in TryGetRunningGameBlockReason already covers it.
                    if (string.Equals(
                            Path.GetFullPath(processPath!),
                            Path.GetFullPath(expectedExe),
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    return true;
                }
                finally
                {
                    try
                    {
                        proc.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            return false;
        }

        private static bool IsProcessPathUnderInstallDir(
            string? exePath,
            string normalizedDirectoryPrefix,
            string installRootFull)
        {
            if (string.IsNullOrWhiteSpace(exePath))
                return false;

            string full;
            try
            {
                full = Path.GetFullPath(exePath);
            }
            catch
            {
                return false;
            }

            // A path counts as inside the install folder only if it starts with the
            // root-plus-separator prefix, compared case-insensitively.
            if (!full.StartsWith(normalizedDirectoryPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // 安裝根目錄下之刪除工具本身不視為佔用。
            string removerExePath = Path.Combine(
                installRootFull,
                ScatterRemoveConstants.ExecutableFileName);
            if (string.Equals(
                    full,
                    Path.GetFullPath(removerExePath),
                    StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
    }
}
