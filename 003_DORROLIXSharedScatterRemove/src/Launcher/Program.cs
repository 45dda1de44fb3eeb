/*
 * Launches product removal in one of two modes, chosen by the parsed arguments. In scatter mode it
 * walks the enumerated products. For each product it either runs that product's embedded remover
 * as a child process or runs the shared core against the manifest in the install directory,
 * keeping the largest exit code. Otherwise it reads the manifest beside its own executable and
 * runs the core once. Main routes ScatterRemoveLog.Write to the file logger before anything else
 * runs, and warning dialogs appear only for the two blocked exit codes.
 */
using DORROLIX.Shared.ScatterRemove;
using Strings;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Launcher;

internal class Runner
{
    private static async Task<int> Main(string[] args)
    {
        // Assigned first so that log calls made later during parsing, removal and pipe
        // notification reach the file logger.
        ScatterRemoveLog.Write = FileLogger.AppendLog;

        var opts = CommandLine.Parse(args);
        // The scatter flag takes priority, so any product id on the command line is ignored in
        // this mode, while quiet still applies.
        if (opts.ScatterRemove)
            return (int)await RunScatterRemoveAsync(opts.Quiet).ConfigureAwait(false);

        return await RunWithOptionsAsync(opts).ConfigureAwait(false);
    }

    internal static async Task<ScatterRemoveExitCode> RunScatterRemoveAsync(bool quiet)
    {
        // Codes are compared by numeric value, so the result is the largest code seen across
        // products.
        var aggregate = ScatterRemoveExitCode.Success;
        foreach (var app in ScatterArpRegistry.EnumerateDorrolixProducts())
        {
            // Products with no install location are skipped without logging.
            if (string.IsNullOrWhiteSpace(app.InstallLocation))
                continue;

            string dir;
            // GetFullPath throws on malformed paths, and such entries are skipped without logging.
            try { dir = Path.GetFullPath(app.InstallLocation.Trim()); }
            catch { continue; }

            var embedded = ScatterRemoveManifest.GetEmbeddedExePath(dir);
            // When the embedded remover exists, it handles the product entirely and the manifest
            // is never read for it.
            if (File.Exists(embedded))
            {
                try
                {
                    using var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = embedded,
                        Arguments = quiet ? StringPool.GetString9() : StringPool.GetString28(),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    // Waits at most 120 000 ms, which is two minutes.
                    process?.WaitForExit(120_000);
                    // Exit code 0 and codes outside the enum leave the aggregate unchanged.
                    if (process is { ExitCode: not 0 } && Enum.IsDefined(typeof(ScatterRemoveExitCode), process.ExitCode))
                    {
                        var code = (ScatterRemoveExitCode)process.ExitCode;
                        if (code > aggregate)
                            aggregate = code;
                    }
                }
                catch (Exception ex)
                {
                    ScatterRemoveLog.Write(StringPool.GetString161() + app.ProductId + StringPool.GetString26() + ex.Message);
                    // A failure to start or wait on the child sets the result to Error.
                    aggregate = ScatterRemoveExitCode.Error;
                }

                continue;
            }

            // A missing or unreadable manifest is logged but does not change the aggregate.
            if (!ScatterRemoveManifest.TryRead(dir, out var manifest) || manifest == null)
            {
                ScatterRemoveLog.Write(StringPool.GetString162() + app.ProductId);
                continue;
            }

            // The registry id serves as both the expected and the command-line product id, so the
            // core checks the manifest against this product.
            var exitCode = await ScatterRemoveCore
                .ExecuteAsync(new ScatterRemoveOptions
                {
                    Manifest = manifest,
                    Quiet = quiet,
                    ExpectedProductId = app.ProductId,
                    CommandLineProductId = app.ProductId,
                    EmbeddedExeDirectory = dir,
                    DeleteMode = ScatterRemoveDeleteMode.DelayedSelfDelete,
                    NotifyDownloaderPipe = true
                })
                .ConfigureAwait(false);

            if (exitCode > aggregate)
                aggregate = exitCode;

            // The dialog is shown per product, so each blocked product raises its own warning.
            MessageBoxHelper.ShowExitMessage(exitCode);
        }

        return aggregate;
    }

    internal static async Task<int> RunWithOptionsAsync(CommandLine opts)
    {
        // ProcessPath can be null, in which case the app base directory is used instead.
        var dir = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory);
        if (string.IsNullOrWhiteSpace(dir))
        {
            ScatterRemoveLog.Write(StringPool.GetString159());
            return (int)ScatterRemoveExitCode.Error;
        }

        if (!ScatterRemoveManifest.TryReadFromDirectory(dir, out var manifest) || manifest == null)
        {
            ScatterRemoveLog.Write(StringPool.GetString160() + dir);
            return (int)ScatterRemoveExitCode.Error;
        }

        // CommandLineProductId may be null when no id argument was given.
        var code = await ScatterRemoveCore.ExecuteAsync(new ScatterRemoveOptions
        {
            Manifest = manifest,
            Quiet = opts.Quiet,
            CommandLineProductId = opts.CommandLineProductId,
            ExpectedProductId = opts.CommandLineProductId,
            EmbeddedExeDirectory = dir,
            DeleteMode = ScatterRemoveDeleteMode.DelayedSelfDelete,
            NotifyDownloaderPipe = true
        }).ConfigureAwait(false);

        MessageBoxHelper.ShowExitMessage(code);
        // The enum value becomes the process exit code.
        return (int)code;
    }
}

internal static class MessageBoxHelper
{
    private const uint MB_OK = 0x00000000u;
    private const uint MB_ICONWARNING = 0x00000030u;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    internal static void ShowExitMessage(ScatterRemoveExitCode exitCode)
    {
        // Every other code, success included, shows no dialog.
        switch (exitCode)
        {
            case ScatterRemoveExitCode.BlockedByRunningGame:
                ShowScatterErrorDialog(StringPool.GetString15(), StringPool.GetString16());
                break;
            case ScatterRemoveExitCode.BlockedByActiveDownload:
                ShowScatterErrorDialog(StringPool.GetString17(), StringPool.GetString18());
                break;
        }
    }

    private static void ShowScatterErrorDialog(string text, string caption)
    {
        // Any exception from the native call is swallowed, so the caller still returns its exit
        // code.
        try
        {
            // A zero hWnd gives the box no owner window, and the flags combine to 0x30 for a
            // warning icon with a single OK button.
            MessageBox(0, text, caption, MB_ICONWARNING | MB_OK);
        }
        catch
        {
            // ignore
        }
    }
}

internal sealed class CommandLine
{
    public bool Quiet { get; init; }
    public bool ScatterRemove { get; init; }
    public string? CommandLineProductId { get; init; }

    /// <summary>
    /// Unrecognised arguments are ignored, and for the product id the last matching argument wins.
    /// </summary>
    public static CommandLine Parse(string[] args)
    {
        bool quiet = false;
        bool auto = false;
        string? productId = null;

        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var arg = raw.Trim();
            // Each argument is tested in order as quiet, then scatter flag, then product-id
            // prefix, so one argument sets at most one option.
            if (IsQuietArg(arg))
                quiet = true;
            else if (arg.Equals(StringPool.GetString8(), StringComparison.OrdinalIgnoreCase))
                auto = true;
            else if (TryGetProductId(arg, out var pid))
                productId = pid;
        }

        return new CommandLine
        {
            Quiet = quiet,
            ScatterRemove = auto,
            CommandLineProductId = productId
        };
    }

    private static bool IsQuietArg(string arg)
    {
        return string.Equals(arg, StringPool.GetString9(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(arg, StringPool.GetString10(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetProductId(string arg, out string? productId)
    {
        productId = null;
        // The first prefix that matches decides the result, so a blank value after it returns
        // false without trying the remaining prefixes.
        foreach (var prefix in new[] { StringPool.GetString11(), StringPool.GetString12(), StringPool.GetString13(), StringPool.GetString14() })
        {
            if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            // Whitespace is trimmed before the quotes, so a value of `" abc "` yields ` abc ` with
            // its inner spaces kept.
            productId = arg[prefix.Length..].Trim().Trim('"');
            return !string.IsNullOrWhiteSpace(productId);
        }

        return false;
    }
}

internal static class FileLogger
{
    /// <summary>
    /// Serialises directory creation and file appends across threads in this process.
    /// </summary>
    private static readonly object Gate = new();

    public static void AppendLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;
        try
        {
            // The timestamp uses local time and is built outside the lock.
            var line = StringPool.GetString0() + DateTime.Now.ToString(StringPool.GetString1()) + StringPool.GetString2() + message + Environment.NewLine;
            lock (Gate)
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.GetString3(), StringPool.GetString4(), StringPool.GetString5());
                Directory.CreateDirectory(dir);
                // The file name comes from the current local time formatted with a pool string, so
                // that format decides when a new file starts.
                var path = Path.Combine(dir, DateTime.Now.ToString(StringPool.GetString6()) + StringPool.GetString7());
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // ignore
        }
    }
}
