/*
 * Entry point for a launch that arrives as one command-line argument, handled as a URI. After it
 * sets up logging, crash handlers, build information and cleanup of patch leftovers, it either
 * runs a direct-launch command at once or asks the update service first. With no update it
 * executes the command from the argument. With an update it reports the install to the server,
 * hands the argument to the patcher program with the new version and patch URL, and stops running
 * instances of the application. An exception in this flow is caught, logged and, in debug mode,
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using AlriTec;
using AlriTec.Utils;
using Microsoft.Win32;
using Process = DORROLIX.Shared.Process.ProcessHelper;

namespace Authentication
{
    internal static class Program
    {
        private static bool IsDebugEnabled()
        {
            try
            {
                // Debug mode is on while a marker file named by the table exists in the
                // application folder; it is checked anew on each call, and any error counts as
                // off.
                return File.Exists(Program.baseDirectory + Localization.StringTable.u());
            }
            catch (Exception)
            {
            }

            return false;
        }

        private static void StopRunningInstances()
        {
            // Ends processes with the name also given to the logger and waits for them, with 8000
            // as the wait limit passed to the helper.
            ProcessHelper.KillByNameAndWait(Localization.StringTable.V(), 8000);
        }

        [STAThread]
        private static void Main(string[] args)
        {
            DORROLIX.Shared.Logging.AppLogger.Configure(Localization.StringTable.V());
            DORROLIX.Shared.Logging.AppLogger.InitializeSession(args);
            // Registered before the remaining setup so failures in those steps still reach the
            // log.
            Program.RegisterErrorHandlers();
            AppInfo.EnsureInitialized();
            // Runs before the argument check, so leftovers are cleaned even when the program is
            // started with no arguments.
            DORROLIX.Shared.Patch.PatchArtifactCleaner.CleanupPatchArtifacts(Program.baseDirectory);

            if (args.Length == 0)
            {
                return;
            }

            try
            {
                // A direct-launch command skips the update check entirely.
                if (Program.TryRunDirectLaunch(args[0]))
                {
                    return;
                }

                DORROLIX.Shared.Update.UpdateCheckResult updateCheckResult = DORROLIX.Shared.Update.UpdateService.CheckForUpdate(Localization.StringTable.v());
                DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.W() + updateCheckResult.CurrentVersion, null);
                DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.w() + updateCheckResult.ServerVersion, null);
                DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.X() + updateCheckResult.RawResponse, null);
                DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.x() + updateCheckResult.PatchFileUrl, null);
                Program.ShowDebugMessage(Localization.StringTable.w() + updateCheckResult.ServerVersion + Localization.StringTable.Y() + updateCheckResult.CurrentVersion);
                if (!updateCheckResult.HasUpdate)
                {
                    // No update: the argument is parsed and executed as a command right away.
                    Command.Create(args[0]).Execute();
                }
                else
                {
                    DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.y(), null);
                    // The install report goes out before the patcher is started; its failures are
                    // only logged.
                    Program.ReportInstalled(args[0]);
                    string patcherPath = AppContext.BaseDirectory + Localization.StringTable.Z();
                    // The sanitized form is used only in log lines, while the patcher receives the
                    // full argument, quoted.
                    string sanitizedUri = DORROLIX.Shared.Logging.SchemeLogSanitizer.SanitizeSchemeUri(args[0]);
                    string displayArguments = $"{updateCheckResult.ServerVersion}{Localization.StringTable.z()}{sanitizedUri}{Localization.StringTable.z()}{updateCheckResult.PatchFileUrl}";
                    // ProcessHelper.Start returning null is treated as a failed start and only
                    // logged; the later steps still run.
                    if (DORROLIX.Shared.Process.ProcessHelper.Start(patcherPath, $"{updateCheckResult.ServerVersion}{Localization.StringTable.z()}{Program.QuoteArgument(args[0])}{Localization.StringTable.z()}{updateCheckResult.PatchFileUrl}") == null)
                    {
                        DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.aA() + patcherPath + Localization.StringTable.z() + displayArguments, null);
                    }

                    DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.aa(), null);
                    DORROLIX.Shared.Logging.AppLogger.Write(string.Concat(new string[]
                    {
                        Localization.StringTable.aB(),
                        Program.baseDirectory,
                        Localization.StringTable.ab(),
                        updateCheckResult.ServerVersion,
                        Localization.StringTable.z(),
                        sanitizedUri,
                        Localization.StringTable.z(),
                        updateCheckResult.PatchFileUrl
                    }), null);
                    // Runs even when the patcher failed to start.
                    Program.StopRunningInstances();
                }
            }
            catch (Exception ex)
            {
                Program.ShowDebugMessage(ex.Message);
                DORROLIX.Shared.Logging.AppLogger.Write(DORROLIX.Shared.Logging.AppLogger.FormatException(Localization.StringTable.aC(), ex), null);
            }
        }

        private static bool TryRunDirectLaunch(string uri)
        {
            IDictionary<string, string> cmdArgs;
            if (!Command.TryParseCommandLine(uri, out cmdArgs))
            {
                return false;
            }

            string commandName;
            // Only the command named by the table counts; a missing key or any other command name
            // falls back to the normal path.
            if (!cmdArgs.TryGetValue(Localization.StringTable.c(), out commandName) || commandName != Localization.StringTable.F())
            {
                return false;
            }

            DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.ac(), null);
            Command.Create(uri).Execute();
            return true;
        }

        private static void ReportInstalled(string uri)
        {
            try
            {
                IDictionary<string, string> cmdArgs;
                string serviceCode;
                if (Command.TryParseCommandLine(uri, out cmdArgs) && cmdArgs.TryGetValue(Localization.StringTable.aD(), out serviceCode) && !string.IsNullOrEmpty(serviceCode))
                {
                    // Server type is 0 when the region value, uppercased, equals the table's
                    // value, otherwise 1, which includes an absent region key.
                    var serverType = cmdArgs.TryGetValue(Localization.StringTable.ad(), out var region) && region.ToUpper() == Localization.StringTable.aE() ? 0 : 1;
                    // Sent as a GET whose response is discarded; network failures are already
                    // swallowed inside DownloadString.
                    HttpHelper.DownloadString(ServerConfig.ReportInstalledUrl(serviceCode, Localization.StringTable.ae(), serverType));
                    // The service code appears in the log only when verbose logging is enabled;
                    // otherwise a placeholder is written instead.
                    var serviceCodeDisplay = DORROLIX.Shared.Logging.VerboseLogGate.IsEnabled ? serviceCode : Localization.StringTable.aF();
                    DORROLIX.Shared.Logging.AppLogger.Write($"{Localization.StringTable.af()}{serviceCodeDisplay}{Localization.StringTable.aG()}{serverType}");
                }
            }
            catch (Exception ex)
            {
                DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.ag() + ex.Message, null);
            }
        }

        private static void RegisterErrorHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                var ex = e.ExceptionObject as Exception;
                if (ex != null)
                {
                    DORROLIX.Shared.Logging.AppLogger.Write(DORROLIX.Shared.Logging.AppLogger.FormatException(Localization.StringTable.bP(), ex), null);
                }
            };
            TaskScheduler.UnobservedTaskException += delegate(object sender, UnobservedTaskExceptionEventArgs e)
            {
                DORROLIX.Shared.Logging.AppLogger.Write(DORROLIX.Shared.Logging.AppLogger.FormatException(Localization.StringTable.bp(), e.Exception), null);
                // Marks the exception observed so the runtime doesn't escalate it after logging.
                e.SetObserved();
            };
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line rules so the receiving program splits it
        /// back into the same single string; values without spaces, tabs, newlines or quotes pass
        /// through unchanged, and an empty string becomes two quotes.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return value;
            }

            StringBuilder builder = new StringBuilder("\"");
            // Backslashes are counted, not written, until the next character shows whether they
            // precede a quote.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Before a quote, n backslashes become 2n+1, so each backslash is literal and
                    // the quote is escaped: a\"b becomes a\\\"b inside the quotes.
                    builder.Append('\\', backslashes * 2 + 1).Append('"');
                }
                else
                {
                    builder.Append('\\', backslashes).Append(c);
                }

                backslashes = 0;
            }

            // Trailing backslashes are doubled so they don't escape the closing quote: C:\dir x\
            // becomes "C:\dir x\\".
            builder.Append('\\', backslashes * 2).Append('"');
            return builder.ToString();
        }

        private static void ShowDebugMessage(string message)
        {
            if (Program.IsDebugEnabled())
            {
                MessageBox.Show(message);
            }
        }

        /// <summary>
        /// Captured once at type initialization; file names are appended to it directly, without a
        /// separator.
        /// </summary>
        private static string baseDirectory = AppContext.BaseDirectory;
    }
}
