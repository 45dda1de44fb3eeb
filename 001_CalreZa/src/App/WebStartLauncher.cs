/*
 * Coordinates a web-start launch from the startup arguments. It wraps start and stop of the config
 * provider service, clears leftover scatter client states, and builds the game URI. It resolves
 * the target product and loads its game-info INI into AppState.IniConfig, and it writes or removes
 * the registry value that the INI names. The registry methods read AppState.IniConfig, so
 * ResolveProductAsync must run before them. RunWebStartAsync runs the whole flow: it resolves the
 * product, then asks the user for an action and hands off to the shared state.
 */
using Core;
using CalreZa.Dialogs;
using CalreZa.Models;
using DORROLIX.Shared.Update;
using DORROLIX.Shared.WebStart;
using Localization;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace App
{
    internal static class WebStartLauncher
    {
        internal static void StopService()
        {
            ConfigProvider.GetInstance().Stop();
        }
        /// <summary>StopService whose failure is only logged; the settings stay in memory.</summary>
        internal static void TryStopService()
        {
            try
            {
                StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, false);
            }
        }
        internal static void StopServiceFor(string productId)
        {
            ConfigProvider.GetInstance().Notify(productId);
        }
        internal static void RestartService()
        {
            ConfigProvider.GetInstance().Start();
        }
        /// <summary>
        /// Clears the scatter client state of each catalog product whose InstallMode is not 1 and
        /// whose config setting, matched by product ID ignoring case, has one. It stops the service
        /// only if at least one state was cleared.
        /// </summary>
        internal static void ClearScatterClientStates()
        {
            var productCatalog = AppState.ProductCatalog?.Products;
            if (productCatalog is null || productCatalog.Count == 0)
                return;

            var hasLegacySetting = false;
            foreach (var product in productCatalog)
            {
                if (product.InstallMode == 1)
                    continue;

                var setting = AppState.Config.Products
                    .FirstOrDefault(item => string.Equals(item.ProductID, product.ProductId, StringComparison.OrdinalIgnoreCase));
                if (setting is null || !setting.HasScatterClientState())
                    continue;

                setting.ClearScatterClientState();
                Logger.Log(StringTable.LocalizedText27() + product.ProductId + StringTable.LocalizedText28(), false);
                hasLegacySetting = true;
            }

            if (!hasLegacySetting)
                return;

            // A failed stop is logged and not rethrown, so the cleared settings still stand in
            // memory.
            try
            {
                StopService();
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText27() + ex.Message, false);
            }
        }
        internal static WebStartParaModel CreateWebStartParams()
        {
            return new WebStartParaModel(AppState.StartupArguments);
        }
        internal static string BuildGameUri()
        {
            var parsed = WebStartLaunchParameter.Parse(AppState.StartupArguments);
            var region = UpdateService.NormalizeRegion(parsed.Region);
            // A specific game target is used only when the raw arguments contain '|' and the
            // parsed result has a game target; otherwise the URI gets null code and region.
            if (AppState.StartupArguments.Contains('|') && parsed.HasGameTarget)
                return UpdateService.BuildCmd06007Uri(region, parsed.ServiceCode, parsed.ServiceRegion, false, StringTable.LocalizedText18());

            return UpdateService.BuildCmd06007Uri(region, null, null, false, StringTable.LocalizedText18());
        }
        internal static async Task ResolveProductAsync(WebStartParaModel para, WebStartDataModel model, bool isInstallMode)
        {
            // A product is found only when both service code and region match; when none does,
            // WebStartProductId below becomes null in install mode.
            var product = AppState.ProductCatalog.Products.FirstOrDefault(p => p.ServiceCode == model.ServiceCode && p.ServiceRegion == model.ServiceRegion);
            // Outside install mode WebStartProductId keeps its earlier value; the game info is
            // loaded in both modes.
            if (isInstallMode)
                AppState.WebStartProductId = product?.ProductId;

            AppState.IniConfig = await GameInfoLoader.LoadGameInfoAsync(para.Region, model.ServiceCode, model.ServiceRegion);
        }

        /// <summary>
        /// Returns false when no INI is loaded, when the path is blank or the file is missing, when
        /// the key cannot be created, or when an exception is caught. On success the full path of
        /// the exe is stored under HKCU.
        /// </summary>
        internal static bool WriteRegistryPath(string exeFullpath)
        {
            if (AppState.IniConfig == null || string.IsNullOrWhiteSpace(exeFullpath))
                return false;

            if (!File.Exists(exeFullpath))
                return false;

            string target = Path.GetFullPath(exeFullpath);

            // The subkey path comes from the INI value after two StringTable substrings are each
            // replaced by a third. RemoveRegistryValue builds it the same way, so the two must
            // stay in sync.
            string registryPath = AppState.IniConfig.ReadValue(StringTable.LocalizedText29()).Replace(StringTable.LocalizedText30(), StringTable.LocalizedText18()).Replace(StringTable.LocalizedText31(), StringTable.LocalizedText18());
            string registryName = AppState.IniConfig.ReadValue(StringTable.LocalizedText32());

            try
            {
                // CreateSubKey opens an existing subkey or creates it, and SetValue overwrites any
                // earlier value of the same name.
                using (var key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (key == null)
                        return false;

                    key.SetValue(registryName, target);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText33() + ex.Message, false);
                return false;
            }
        }
        /// <summary>
        /// Treats a missing subkey or a missing value as success and returns false only when no INI
        /// is loaded or an exception is caught.
        /// </summary>
        internal static bool RemoveRegistryValue()
        {
            if (AppState.IniConfig == null)
                return false;

            string registryPath = AppState.IniConfig.ReadValue(StringTable.LocalizedText29()).Replace(StringTable.LocalizedText30(), StringTable.LocalizedText18()).Replace(StringTable.LocalizedText31(), StringTable.LocalizedText18());
            string registryName = AppState.IniConfig.ReadValue(StringTable.LocalizedText32());

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(registryPath, writable: true))
                {
                    if (key == null)
                        return true;

                    try
                    {
                        // With throwOnMissingValue false, an absent value does not throw here.
                        key.DeleteValue(registryName, throwOnMissingValue: false);
                    }
                    catch (System.ArgumentException)
                    {
                        // 忽略不存在的值
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.LocalizedText34() + ex.Message, false);
                return false;
            }
        }

        /// <summary>
        /// Requires IniConfig to be loaded. It reads an ID from the INI, trims it, asks regPathSync
        /// for a launcher path and stores that path through WriteRegistryPath.
        /// </summary>
        internal static bool SelectAndRegisterPath(string exeFullpath, string programId, Func<string, string, string> regPathSync)
        {
            string pid = AppState.IniConfig.ReadValue(StringTable.LocalizedText35());
            // The ID keeps everything up to four characters past the start of the marker. For
            // example, with the marker at index 3, pidIndex is 7 and "abcXYZW123" becomes
            // "abcXYZW". Without a marker, IndexOf gives -1, so the first 3 characters are kept.
            // If pidIndex exceeds the length, Remove throws ArgumentOutOfRangeException.
            int pidIndex = pid.IndexOf(StringTable.LocalizedText36()) + 4;
            pid = pid.Remove(pidIndex, pid.Length - pidIndex);

            string launcherPath = regPathSync(StringTable.LocalizedText37(), pid);
            // A blank path from the callback ends the call before the registry is touched.
            if (string.IsNullOrWhiteSpace(launcherPath))
                return false;

            return WriteRegistryPath(launcherPath);
        }

        internal static async Task RunWebStartAsync()
        {
            Logger.Log(StringTable.LocalizedText380() + AppState.StartupArguments, false);

            // Arguments without '|' carry no game target, so nothing is resolved or shown.
            if (!AppState.StartupArguments.Contains('|'))
                return;

            var para = CreateWebStartParams();
            // Install mode is passed so that WebStartProductId is set from the catalog match.
            await ResolveProductAsync(para,
                new WebStartDataModel()
                {
                    ServiceCode = para.ServiceCode,
                    ServiceRegion = para.ServiceRegion
                }, true);

            Logger.Log(StringTable.LocalizedText381(), false);
            // WebStartProductId holds the product ID set by ResolveProductAsync; an empty value
            // means no catalog match.
            if (string.IsNullOrWhiteSpace(AppState.WebStartProductId))
                return;

            // The ID is looked up again in ProductEntries, which is a separate list from the
            // catalog, and a missing entry ends the flow.
            var product = AppState.ProductEntries.FirstOrDefault(p => p.ProductId == AppState.WebStartProductId);
            if (product == null)
                return;

            var selectResult = ActionSelectWindow.Show(product.ProductId, Application.Current.MainWindow);

            // OK starts the download and Abort goes to game-path selection. Both are skipped
            // silently when SharedState.Current() returns null.
            switch (selectResult)
            {
                case AppDialogResult.OK:
                    Logger.Log(StringTable.LocalizedText382() + AppState.WebStartProductId, false);
                    SharedState.Current()?.PreStartDownload();
                    break;
                case AppDialogResult.Abort:
                    Logger.Log(StringTable.LocalizedText383() + AppState.WebStartProductId, false);
                    SharedState.Current()?.PreSelectGamePath();
                    break;

                default: // Cancel 與關閉視窗
                    return;
            }
        }
    }
}
