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
        /// <summary>
        /// Looks up the game executable path from the registry key named in the game info. It tries
        /// the current user before the local machine, and for each hive a base key before its
        /// variant. Every step is gathered into one log entry.
        /// </summary>
        internal static bool TryLocateInstall(IniSectionReader gameInfo, string serviceCode, out string installPath)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Localization.StringTable.ap() + DateTime.Now.ToString(Localization.StringTable.aQ()));
            installPath = Localization.StringTable.B();
            try
            {
                string text = gameInfo.ReadValue(Localization.StringTable.aq());
                // A launch value matching this marker needs no local install, so success is
                // returned with an empty path.
                if (text.Contains(Localization.StringTable.aR()))
                {
                    installPath = Localization.StringTable.B();
                    return true;
                }

                string text2 = gameInfo.ReadValue(Localization.StringTable.ar()).Replace(Localization.StringTable.aS(), Localization.StringTable.B()).Replace(Localization.StringTable.@as(), Localization.StringTable.B());
                string text3 = text2.Replace(Localization.StringTable.aT(), Localization.StringTable.at());
                string text4 = gameInfo.ReadValue(Localization.StringTable.aU());
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(text2);
                if (registryKey == null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(text3);
                    if (registryKey == null)
                    {
                        registryKey = Registry.LocalMachine.OpenSubKey(text2);
                        if (registryKey == null)
                        {
                            registryKey = Registry.LocalMachine.OpenSubKey(text3);
                            if (registryKey != null)
                            {
                                stringBuilder.AppendLine($"{Localization.StringTable.au()}{text3}{Localization.StringTable.z()}{(string)registryKey.GetValue(text4, Localization.StringTable.B())}");
                            }
                        }
                        else
                        {
                            stringBuilder.AppendLine($"{Localization.StringTable.aV()}{text2}{Localization.StringTable.z()}{(string)registryKey.GetValue(text4, Localization.StringTable.B())}");
                        }
                    }
                    else
                    {
                        stringBuilder.AppendLine($"{Localization.StringTable.av()}{text3}{Localization.StringTable.z()}{(string)registryKey.GetValue(text4, Localization.StringTable.B())}");
                    }
                }
                else
                {
                    stringBuilder.AppendLine($"{Localization.StringTable.aW()}{text2}{Localization.StringTable.z()}{(string)registryKey.GetValue(text4, Localization.StringTable.B())}");
                }

                if (registryKey == null)
                {
                    return false;
                }
                // The key that was found is closed when the lookup returns.
                using RegistryKey foundKey = registryKey;
                installPath = (string)registryKey.GetValue(text4, Localization.StringTable.B());
                stringBuilder.AppendLine($"{Localization.StringTable.aw()}{installPath}");
                // Cuts the stored value just after the marker. The + 4 keeps four characters from
                // where the marker starts, so the cut fits a four-character marker such as an
                // extension: "C:\g\a.exe -x" gives "C:\g\a.exe".
                int num = installPath.IndexOf(Localization.StringTable.aX());
                if (0 <= num)
                {
                    installPath = installPath.Substring(0, num + 4);
                }

                stringBuilder.AppendLine($"{Localization.StringTable.ax()}{num}");
                if (File.Exists(installPath))
                {
                    return true;
                }

                // For this one service code, a second try uses the key's default value as a folder
                // and joins the executable name taken from the launch value.
                if (Localization.StringTable.aY().Equals(serviceCode))
                {
                    installPath = (string)registryKey.GetValue(null, Localization.StringTable.B());
                    if (!installPath.EndsWith(Localization.StringTable.ay()) && !installPath.EndsWith(Localization.StringTable.aX()))
                    {
                        installPath += Localization.StringTable.ay();
                        installPath = Path.GetDirectoryName(installPath);
                    }

                    int num2 = text.IndexOf(Localization.StringTable.aX());
                    if (0 <= num2)
                    {
                        installPath = installPath + Localization.StringTable.ay() + text.Substring(0, num2 + 4);
                    }

                    if (File.Exists(installPath))
                    {
                        return true;
                    }
                }

                // With no marker found (num < 0), or one at position 0, the value is taken as a
                // folder, so a separator is added before the parent folder is taken.
                if (!installPath.EndsWith(Localization.StringTable.ay()) && num <= 0)
                {
                    installPath += Localization.StringTable.ay();
                }

                stringBuilder.AppendLine($"{Localization.StringTable.aZ()}{installPath}");
                installPath = Path.GetDirectoryName(installPath);
                if (!installPath.EndsWith(Localization.StringTable.ay()))
                {
                    installPath += Localization.StringTable.ay();
                }

                stringBuilder.AppendLine($"{Localization.StringTable.az()}{installPath}");
                int num3 = text.IndexOf(Localization.StringTable.aX());
                if (0 <= num3)
                {
                    stringBuilder.AppendLine($"{Localization.StringTable.BA()}{text}{Localization.StringTable.Ba()}{text.Substring(0, num3 + 4)}");
                    installPath += text.Substring(0, num3 + 4);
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
                stringBuilder.AppendLine($"{Localization.StringTable.Bb()}{ex.Message}");
            }
            finally
            {
                // The log is written on every path out, including early returns and exceptions.
                if (stringBuilder.Length > 0)
                {
                    DORROLIX.Shared.Logging.AppLogger.Write($"{Localization.StringTable.BC()}{Environment.NewLine}{stringBuilder}");
                }
            }

            return false;
        }

        internal static bool TryLocateInstall(IniSectionReader gameInfo, string serviceCode)
        {
            string text;
            return InstallLocator.TryLocateInstall(gameInfo, serviceCode, out text);
        }
    }
}
