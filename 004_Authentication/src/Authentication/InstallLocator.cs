/*
 * Finds the game's executable on disk from settings in the game-info section and the registry, and
 * reports whether a file was found. The registry key path comes from a setting and is tried under
 * the current user and then the local machine, each as written and as a variant. The value read
 * there is trimmed at a marker in the text and checked with File.Exists. If that fails, a
 * service-specific path from the key's default value and then a general path from the value's
 * parent folder are each joined with the start of the launch setting and checked in turn. Steps
 * are recorded in a text buffer that is written to the log when the method ends.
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
    internal static class InstallLocator
    {
        internal static bool TryLocateInstall(IniSectionReader gameInfo, string serviceCode, out string installPath)
        {
            // Collects the trace of the search; it starts with a timestamp line, so the finally
            // block below always has something to write.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Localization.StringTable.ap() + DateTime.Now.ToString(Localization.StringTable.aQ()));
            installPath = Localization.StringTable.B();
            try
            {
                string launchValue = gameInfo.ReadValue(Localization.StringTable.aq());
                // When the launch setting contains this text, no file lookup is done and success
                // is reported with the default string as the path.
                if (launchValue.Contains(Localization.StringTable.aR()))
                {
                    installPath = Localization.StringTable.B();
                    return true;
                }

                // Two fragments of the configured key path are replaced with the default string
                // before use; the variant path then swaps one further fragment for another, giving
                // a second candidate key.
                string registryKeyPath = gameInfo.ReadValue(Localization.StringTable.ar()).Replace(Localization.StringTable.aS(), Localization.StringTable.B()).Replace(Localization.StringTable.@as(), Localization.StringTable.B());
                string variantKeyPath = registryKeyPath.Replace(Localization.StringTable.aT(), Localization.StringTable.at());
                string valueName = gameInfo.ReadValue(Localization.StringTable.aU());
                // Lookup order is current user with the configured path, current user with the
                // variant, local machine with the configured path, local machine with the variant;
                // the first key that opens wins and is logged with its own label.
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(registryKeyPath);
                if (registryKey == null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(variantKeyPath);
                    if (registryKey == null)
                    {
                        registryKey = Registry.LocalMachine.OpenSubKey(registryKeyPath);
                        if (registryKey == null)
                        {
                            registryKey = Registry.LocalMachine.OpenSubKey(variantKeyPath);
                            if (registryKey != null)
                            {
                                stringBuilder.AppendLine($"{Localization.StringTable.au()}{variantKeyPath}{Localization.StringTable.z()}{(string)registryKey.GetValue(valueName, Localization.StringTable.B())}");
                            }
                        }
                        else
                        {
                            stringBuilder.AppendLine($"{Localization.StringTable.aV()}{registryKeyPath}{Localization.StringTable.z()}{(string)registryKey.GetValue(valueName, Localization.StringTable.B())}");
                        }
                    }
                    else
                    {
                        stringBuilder.AppendLine($"{Localization.StringTable.av()}{variantKeyPath}{Localization.StringTable.z()}{(string)registryKey.GetValue(valueName, Localization.StringTable.B())}");
                    }
                }
                else
                {
                    stringBuilder.AppendLine($"{Localization.StringTable.aW()}{registryKeyPath}{Localization.StringTable.z()}{(string)registryKey.GetValue(valueName, Localization.StringTable.B())}");
                }

                if (registryKey == null)
                {
                    return false;
                }
                // The key that was found is closed when the lookup returns.
                using RegistryKey foundKey = registryKey;
                // The (string) cast throws for a non-string value, which lands in the catch and
                // ends the call with false.
                installPath = (string)registryKey.GetValue(valueName, Localization.StringTable.B());
                stringBuilder.AppendLine($"{Localization.StringTable.aw()}{installPath}");
                int markerIndex = installPath.IndexOf(Localization.StringTable.aX());
                if (0 <= markerIndex)
                {
                    // Keeps the text up to four characters past where the marker starts; with the
                    // marker at index 20, the first 24 characters remain.
                    installPath = installPath.Substring(0, markerIndex + 4);
                }

                stringBuilder.AppendLine($"{Localization.StringTable.ax()}{markerIndex}");
                if (File.Exists(installPath))
                {
                    return true;
                }

                // Only for one service code is the key's default value, read with a null name,
                // tried as a second source.
                if (Localization.StringTable.aY().Equals(serviceCode))
                {
                    installPath = (string)registryKey.GetValue(null, Localization.StringTable.B());
                    if (!installPath.EndsWith(Localization.StringTable.ay()) && !installPath.EndsWith(Localization.StringTable.aX()))
                    {
                        installPath += Localization.StringTable.ay();
                        installPath = Path.GetDirectoryName(installPath);
                    }

                    int defaultKeyMarkerIndex = launchValue.IndexOf(Localization.StringTable.aX());
                    if (0 <= defaultKeyMarkerIndex)
                    {
                        // The launch setting supplies the file part: its text up to four
                        // characters past its own marker is appended to the folder.
                        installPath = installPath + Localization.StringTable.ay() + launchValue.Substring(0, defaultKeyMarkerIndex + 4);
                    }

                    if (File.Exists(installPath))
                    {
                        return true;
                    }
                }

                // With no marker found (markerIndex < 0), or one at position 0, the value is taken as a
                // folder, so a separator is added before the parent folder is taken.
                if (!installPath.EndsWith(Localization.StringTable.ay()) && markerIndex <= 0)
                {
                    installPath += Localization.StringTable.ay();
                }

                stringBuilder.AppendLine($"{Localization.StringTable.aZ()}{installPath}");
                // GetDirectoryName drops the last path segment; if it returns null, as for a root
                // path, the next EndsWith throws and the catch turns that into false.
                installPath = Path.GetDirectoryName(installPath);
                if (!installPath.EndsWith(Localization.StringTable.ay()))
                {
                    installPath += Localization.StringTable.ay();
                }

                stringBuilder.AppendLine($"{Localization.StringTable.az()}{installPath}");
                int launchMarkerIndex = launchValue.IndexOf(Localization.StringTable.aX());
                if (0 <= launchMarkerIndex)
                {
                    stringBuilder.AppendLine($"{Localization.StringTable.BA()}{launchValue}{Localization.StringTable.Ba()}{launchValue.Substring(0, launchMarkerIndex + 4)}");
                    // The same launch-setting prefix is appended as in the service-specific
                    // branch, so both candidates name the same file inside different folders.
                    installPath += launchValue.Substring(0, launchMarkerIndex + 4);
                    stringBuilder.AppendLine($"{Localization.StringTable.BB()}{installPath}");
                    if (File.Exists(installPath))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // An exception only adds its message to the trace; the method then falls through
                // to return false.
                stringBuilder.AppendLine($"{Localization.StringTable.Bb()}{ex.Message}");
            }
            finally
            {
                // Runs on every exit, including the early returns, so each call makes one log
                // write.
                if (stringBuilder.Length > 0)
                {
                    DORROLIX.Shared.Logging.AppLogger.Write($"{Localization.StringTable.BC()}{Environment.NewLine}{stringBuilder}");
                }
            }

            return false;
        }

        internal static bool TryLocateInstall(IniSectionReader gameInfo, string serviceCode)
        {
            // Same search with the found path discarded, for callers that only need to know
            // whether the game is present.
            return InstallLocator.TryLocateInstall(gameInfo, serviceCode, out _);
        }
    }
}
