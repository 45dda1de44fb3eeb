/*
 * Gathers three facts about the running build once per process and holds them in static fields for
 * the getters: the platform from the process bitness, the assembly version, and a SHA-256 digest
 * of one file beside the executable. EnsureInitialized must run before the getters are read, or
 * they return the table's default string. The setters are private, so only that method writes the
 * values. A failed step falls back to the default string and logs, so initialization doesn't throw
 * for those steps and is not retried.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using AlriTec.Utils;
using Microsoft.Win32;
using Process = DORROLIX.Shared.Process.ProcessHelper;

namespace Authentication
{
    internal static class AppInfo
    {
        public static string GetVersion()
        {
            return AppInfo.version;
        }

        private static void SetVersion(string value)
        {
            AppInfo.version = value;
        }

        public static string GetHash()
        {
            return AppInfo.hash;
        }

        private static void SetHash(string value)
        {
            AppInfo.hash = value;
        }

        public static string GetPlatform()
        {
            return AppInfo.platform;
        }

        private static void SetPlatform(string value)
        {
            AppInfo.platform = value;
        }

        /// <summary>
        /// Double-checked: the first test skips the lock once setup has finished, and the second,
        /// inside the lock, stops a thread that waited while another finished the work.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (AppInfo.initialized)
            {
                return;
            }

            lock (AppInfo.syncRoot)
            {
                if (AppInfo.initialized)
                {
                    return;
                }

                AppInfo.SetPlatform(Environment.Is64BitProcess ? Localization.StringTable.ah() : Localization.StringTable.aH());
                try
                {
                    // A missing version number or any reflection error both leave the default
                    // string.
                    AppInfo.SetVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? Localization.StringTable.B());
                }
                catch (Exception ex)
                {
                    AppInfo.SetVersion(Localization.StringTable.B());
                    DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.aI() + ex.Message, null);
                }

                try
                {
                    // The hashed file is looked up in AppContext.BaseDirectory, not the working
                    // directory, so the result doesn't depend on where the process was started.
                    string hashedFilePath = Path.Combine(AppContext.BaseDirectory, Localization.StringTable.ai());
                    if (!File.Exists(hashedFilePath))
                    {
                        AppInfo.SetHash(Localization.StringTable.B());
                        DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.aJ() + hashedFilePath, null);
                    }
                    else
                    {
                        byte[] hashBytes = SHA256.HashData(File.ReadAllBytes(hashedFilePath));
                        // Sized for two characters per byte, 64 for the 32-byte SHA-256 digest;
                        // each byte is appended with the table's format string.
                        StringBuilder stringBuilder = new StringBuilder(hashBytes.Length * 2);
                        foreach (byte b in hashBytes)
                        {
                            stringBuilder.Append(b.ToString(Localization.StringTable.aj()));
                        }

                        AppInfo.SetHash(stringBuilder.ToString());
                    }
                }
                catch (Exception ex2)
                {
                    AppInfo.SetHash(Localization.StringTable.B());
                    DORROLIX.Shared.Logging.AppLogger.Write(Localization.StringTable.aK() + ex2.Message, null);
                }

                // An empty hash is replaced in the log line by the aM() text so the entry still
                // shows a value there.
                DORROLIX.Shared.Logging.AppLogger.Write($"{Localization.StringTable.ak()}{AppInfo.GetVersion()}{Localization.StringTable.aL()}{AppInfo.GetPlatform()}{Localization.StringTable.al()}{(string.IsNullOrEmpty(AppInfo.GetHash()) ? Localization.StringTable.aM() : AppInfo.GetHash())}");
                // Set last and inside the lock, so the flag only turns true once all three values
                // are stored, even when some fell back to defaults.
                AppInfo.initialized = true;
            }
        }

        private static readonly object syncRoot = new object();

        private static bool initialized;

        private static string version = Localization.StringTable.B();

        private static string hash = Localization.StringTable.B();

        private static string platform = Localization.StringTable.B();
    }
}
