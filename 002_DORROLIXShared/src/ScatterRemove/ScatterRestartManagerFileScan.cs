/*
 * Uses the Windows Restart Manager to report whether any process holds a file inside an install
 * folder. The public method runs the scan on a worker task and stops waiting after the timeout.
 * The scan lists every file under the folder except the remover's bundle and manifest, registers
 * them all in one session and asks only for the number of affected processes, not their details.
 * Once the session has started, the finally block ends it even when a later call throws.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>Asks the Windows Restart Manager whether any process holds a file in the install folder.</summary>
public static class ScatterRestartManagerFileScan
{
    /// <summary>
    /// Win32 ERROR_MORE_DATA, which RmGetList returns when processes were found but the zero-length
    /// buffer cannot hold them.
    /// </summary>
    private const int ErrorMoreData = 234;

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(
        uint pSessionHandle,
        uint nFiles,
        string[] rgsFilenames,
        uint nApplications,
        IntPtr rgApplications,
        uint nServices,
        string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(
        uint dwSessionHandle,
        out uint pnProcInfoNeeded,
        ref uint pnProcInfo,
        IntPtr rgAffectedApps,
        ref uint lpdwRebootReasons);

    /// <summary>
    /// True when a process holds a file under <paramref name="installRoot"/>, other than the
    /// remover's own bundle. Throws when the scan fails; false when it does not finish in time.
    /// </summary>
    public static bool HasInstalledGameFileInUseInFolder(string installRoot, int timeoutMs)
    {
        var task = Task.Run(() => ScanFolder(installRoot));
        // On timeout the scan task keeps running in the background and the answer is false; a
        // faulted scan makes Wait throw an AggregateException.
        return task.Wait(timeoutMs) && task.Result;
    }

    private static bool ScanFolder(string installRoot)
    {
        if (!Directory.Exists(installRoot))
            return false;

        // Matching is by file name alone, so a file with a bundle name in any sub-folder is
        // skipped too.
        var ownFiles = new HashSet<string>(ScatterRemoveConstants.BundleFileNames, StringComparer.OrdinalIgnoreCase)
        {
            ScatterRemoveConstants.ManifestFileName,
        };
        var files = Directory.EnumerateFiles(installRoot, "*", SearchOption.AllDirectories)
            .Where(f => !ownFiles.Contains(Path.GetFileName(f)))
            .ToArray();
        if (files.Length == 0)
            return false;

        // The builder receives the session key; any non-zero result is a Win32 error code.
        var result = RmStartSession(out var session, 0, new StringBuilder(64));
        if (result != 0)
            throw new InvalidOperationException("RmStartSession failed: " + result);

        try
        {
            result = RmRegisterResources(session, (uint)files.Length, files, 0, IntPtr.Zero, 0, null);
            if (result != 0)
                throw new InvalidOperationException("RmRegisterResources failed: " + result);

            uint count = 0;
            uint reasons = 0;
            // With count 0 and no buffer, the call only fills needed; ERROR_MORE_DATA here just
            // means needed is above zero.
            result = RmGetList(session, out var needed, ref count, IntPtr.Zero, ref reasons);
            if (result != 0 && result != ErrorMoreData)
                throw new InvalidOperationException("RmGetList failed: " + result);
            return needed > 0;
        }
        finally
        {
            RmEndSession(session);
        }
    }
}
