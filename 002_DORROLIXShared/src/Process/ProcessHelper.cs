using System.Diagnostics;

namespace DORROLIX.Shared.Process
{
    /// <summary>
    /// Kills and starts processes on a best-effort basis. Failures are swallowed.
    /// </summary>
    public static class ProcessHelper
    {
        public static void KillByNameAndWait(string processName, int waitMs = 8000)
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (var p in processes)
                KillAndWait(p, waitMs);
        }

        public static void KillByNameAndWaitExceptCurrent(string processName, int currentPid, int waitMs = 8000)
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (var p in processes)
            {
                // The current process is skipped, but its handle is still disposed, like every
                // other handle from GetProcessesByName.
                if (p.Id == currentPid) { p.Dispose(); continue; }
                KillAndWait(p, waitMs);
            }
        }

        private static void KillAndWait(System.Diagnostics.Process p, int waitMs)
        {
            // A process that exits on its own before the kill throws here, which is ignored. The
            // wait is limited to waitMs, so a process can still be running when this returns.
            try { p.Kill(); p.WaitForExit(waitMs); } catch { }
            finally { p.Dispose(); }
        }

        public static System.Diagnostics.Process? Start(string fileName, string arguments = "")
        {
            // Returns null both when the start fails and when Process.Start itself returns no
            // process.
            try { return System.Diagnostics.Process.Start(fileName, arguments); }
            catch { return null; }
        }
    }
}
