/*
 * Passes executable path building, running-process checks and the launch-block decision straight
 * to ScatterGameExecutableGuard. It adds no state, checks or error handling, so any exception from
 * the guard reaches the caller.
 */
using DORROLIX.Shared.ScatterRemove;

namespace App
{
    internal static class ScatterGuard
    {
        public static string GetExecutablePath(string installDirectory, string executableName)
        {
            return ScatterGameExecutableGuard.GetExecutableFullPath(installDirectory, executableName);
        }

        public static bool IsExecutableRunning(string executablePath)
        {
            return ScatterGameExecutableGuard.IsExecutableRunning(executablePath);
        }

        public static bool ShouldBlockLaunch(string installDirectory, string executableName)
        {
            return ScatterGameExecutableGuard.ShouldBlockForRunningMainExe(installDirectory, executableName);
        }
    }
}
