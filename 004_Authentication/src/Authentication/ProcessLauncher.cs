/*
 * Starts an executable with System.Diagnostics.Process, which is not aliased here, using the
 * folder part of the path as the working directory, and returns whether a new process started.
 * When a marker file named by the table exists in the application folder, a start first overwrites
 * that file with the file name, working directory and user name in use. Exceptions are caught, so
 * both methods return false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Update;
using AlriTec.Utils;
using Microsoft.Win32;

namespace Authentication
{
    internal class ProcessLauncher
    {
        [STAThread]
        public static bool TryStartProcess(string fileName)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = fileName;
                    try
                    {
                        // Takes everything before the last backslash, so "C:\Games\a.exe" runs in
                        // "C:\Games"; a path without a backslash throws here and, in this method,
                        // also skips the marker-file write below.
                        process.StartInfo.WorkingDirectory = fileName.Substring(0, fileName.LastIndexOf('\\'));
                        string baseDirectory = AppContext.BaseDirectory;
                        if (System.IO.File.Exists(baseDirectory + Localization.StringTable.Bd()))
                        {
                            using (StreamWriter streamWriter = new StreamWriter(baseDirectory + Localization.StringTable.Bd(), false))
                            {
                                streamWriter.WriteLine(Localization.StringTable.BE() + fileName);
                                streamWriter.WriteLine(Localization.StringTable.Be() + process.StartInfo.WorkingDirectory);
                                streamWriter.WriteLine(Localization.StringTable.BF() + process.StartInfo.UserName);
                                streamWriter.Flush();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Disposing the Process object at the end of the using block releases only the
                    // handle; the started program keeps running.
                    return process.Start();
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        [STAThread]
        public static bool TryStartProcessWithArgs(string fileName, string arguments)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = fileName;
                    process.StartInfo.Arguments = arguments;
                    try
                    {
                        // Here only the working directory is guarded: without a backslash it stays
                        // unset, and the marker file is still written.
                        process.StartInfo.WorkingDirectory = fileName.Substring(0, fileName.LastIndexOf('\\'));
                    }
                    catch (Exception)
                    {
                    }
                    // An error while writing the marker file goes to the outer catch, so the
                    // process is then not started and the method returns false.
                    string baseDirectory = AppContext.BaseDirectory;
                    if (System.IO.File.Exists(baseDirectory + Localization.StringTable.Bd()))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(baseDirectory + Localization.StringTable.Bd(), false))
                        {
                            // Arguments are written in plain text after the file name.
                            streamWriter.WriteLine(Localization.StringTable.BE() + fileName + Localization.StringTable.Bf() + arguments);
                            streamWriter.WriteLine(Localization.StringTable.Be() + process.StartInfo.WorkingDirectory);
                            streamWriter.WriteLine(Localization.StringTable.BF() + process.StartInfo.UserName);
                            streamWriter.Flush();
                        }
                    }
                    // Process.Start returns false when no new process was started, for example
                    // when an existing one was reused.
                    return process.Start();
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
