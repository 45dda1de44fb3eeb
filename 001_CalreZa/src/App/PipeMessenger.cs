/*
 * Passes single text lines between processes over a named pipe limited to the current user.
 * SendMessage connects as a client and writes one line. ListenForMessages loops on a server end
 * that accepts one client at a time, reads one line and hands it to the window's dispatcher. There
 * the line is tried in turn as a removal request, as a removal notice, or as a '|'-separated
 * startup argument string, and anything else is ignored. StopListening clears KeepListening, then
 * sends the stop line so a pending WaitForConnection returns and the loop can exit.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Core;
using CalreZa.Models;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.ScatterRemove;
using Localization;

namespace App
{
    internal class PipeMessenger
    {
        public static bool KeepListening = true;

        public static void SendMessage(string message)
        {
            try
            {
                AppLogger.Configure(StringTable.LocalizedText95());
            }
            catch
            {
            }
            Logger.EnsureLogDirectory();
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", StringTable.LocalizedText99(), PipeDirection.InOut, PipeOptions.CurrentUserOnly))
            {
                // Connect has no timeout, so this blocks until a listener has created the server
                // end.
                client.Connect();
                Logger.Log(StringTable.LocalizedText100(), true);
                // AutoFlush pushes the line into the pipe as soon as WriteLine returns.
                using (StreamWriter writer = new StreamWriter(client)
                {
                    AutoFlush = true
                })
                {
                    writer.WriteLine(message);
                    Logger.Log(StringTable.LocalizedText101(), true);
                }
                client.Close();
            }
        }

        public static void ListenForMessages(object shellObject)
        {
            IMainWindowShell shell = shellObject as IMainWindowShell;
            if (shell == null)
            {
                return;
            }
            while (KeepListening)
            {
                try
                {
                    // A fresh server instance is built for each connection and disposed after one
                    // line, with at most one instance at a time.
                    using (NamedPipeServerStream server = new NamedPipeServerStream(StringTable.LocalizedText99(), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly))
                    {
                        Logger.Log(StringTable.LocalizedText102(), false);
                        server.WaitForConnection();
                        using StreamReader reader = new StreamReader(server);
                        string message = reader.ReadLine();
                        // The stop line and empty reads are skipped, and continue disposes this
                        // server and returns to the KeepListening check.
                        if (string.IsNullOrEmpty(message) || message == StringTable.LocalizedText103())
                        {
                            continue;
                        }
                        // The work is queued on the dispatcher and not awaited, so the loop goes
                        // back to listening while the message is handled. Faults are only logged,
                        // by the continuation.
                        shell.HostWindow.Dispatcher.InvokeAsync<Task>(async () =>
                        {
                            shell.ActivateWindow();
                            if (ScatterRemoveArgs.TryParseLine(message, out ScatterRemoveArgs removeArgs) && removeArgs != null)
                            {
                                Logger.Log($"{StringTable.LocalizedText611()}{removeArgs.Target()}{StringTable.LocalizedText1()}{removeArgs.Silent()}", false);
                                LaunchRequest request = new LaunchRequest
                                {
                                    ProductId = removeArgs.Target()
                                };
                                request.SetQuiet(removeArgs.Silent());
                                // Silent requests run quietly with no confirmation, and non-silent
                                // ones ask the user to confirm removal.
                                request.SetConfirmRemoval(!removeArgs.Silent());
                                request.SetOwnerWindow(shell.HostWindow);
                                // ConfigureAwait(true) keeps the success notice on the dispatcher
                                // thread. Only an Idle end state counts as success.
                                if (await ScatterUninstallFlow.RunRemovalAsync(request).ConfigureAwait(true) == DownloadState.Idle)
                                {
                                    ScatterSuccessNotifier.NotifySuccess(removeArgs.Target());
                                }
                            }
                            else if (DownloaderPipeNotify.TryParseScatterRemovedMessage(message, out string removedTarget, out _) && !string.IsNullOrWhiteSpace(removedTarget))
                            {
                                Logger.Log(StringTable.LocalizedText612() + removedTarget);
                                ScatterStateCleaner.ClearScatterStateFor(removedTarget);
                                ScatterSuccessNotifier.NotifySuccess(removedTarget);
                            }
                            else if (message.Contains('|'))
                            {
                                AppState.StartupArguments = message;
                                await WebStartLauncher.RunWebStartAsync();
                            }
                        }).Task.Unwrap().ContinueWith(t => Logger.Log(t.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.Message);
                }
            }
        }

        public static void StopListening()
        {
            // The flag is cleared before the wake-up line is sent. In the other order, the loop
            // could start a new server and wait again.
            KeepListening = false;
            try
            {
                SendMessage(StringTable.LocalizedText103());
            }
            catch
            {
            }
        }
    }
}
