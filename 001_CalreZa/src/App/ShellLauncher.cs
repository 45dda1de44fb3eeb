/*
 * Starts a shell-executed process whose program and argument prefix come from the string table,
 * with the target path appended to the arguments. A failure to start is logged and not thrown.
 */
using System;
using System.Diagnostics;
using Localization;

namespace App
{
    internal static class ShellLauncher
    {
        public static void Launch(string targetPath, string workingDirectory)
        {
            if (string.IsNullOrWhiteSpace(targetPath))
                return;

            try
            {
                // The returned Process is disposed at once, so the launcher neither waits for nor
                // tracks the started process.
                using (Process.Start(new ProcessStartInfo
                {
                    FileName = StringTable.LocalizedText24(),
                    Arguments = StringTable.LocalizedText25() + targetPath,
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = true,
                    CreateNoWindow = false
                }))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText26() + ex.Message, false);
            }
        }
    }
}
