using System;
using System.IO;
using Core;
using CalreZa.Models;
using DORROLIX.Shared.ScatterRemove;
using Localization;

namespace App;

/// <summary>
/// Builds the removal manifest of an install: the product, its folder, its game executable and
/// the registry value that the install wrote (WebStartLauncher.WriteRegistryPath).
/// </summary>
internal static class ManifestFactory
{
    internal static ScatterRemoveManifest BuildManifest(string productId, ProductData? data, ProductSetting setting, string serviceCode, string serviceRegion)
    {
        var manifest = new ScatterRemoveManifest
        {
            ProductId = productId,
            InstallLocation = string.IsNullOrWhiteSpace(setting.FileSavePath) ? null : Path.GetFullPath(setting.FileSavePath),
            GameExecutableFileName = NullIfBlank(setting.ExcuteFileName) ?? NullIfBlank(data?.ExecutionFileName),
        };

        // Without a service code the one recorded in the product's uninstall entry is used.
        if (string.IsNullOrWhiteSpace(serviceCode))
        {
            var (arpCode, arpRegion) = ScatterArpRegistry.TryGetDorrolixServiceInfo(productId);
            serviceCode = arpCode ?? string.Empty;
            serviceRegion = arpRegion ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(serviceCode))
            return manifest;

        try
        {
            // The GameInfo file that GameInfoLoader saved for this code and region, read the way
            // WriteRegistryPath reads it, so removal clears the value the install wrote.
            var gameInfo = new IniSection(AppPaths.LogPath + string.Format(StringTable.LocalizedText38(), serviceCode + serviceRegion), serviceCode, serviceRegion);
            manifest.BeanfunRegistryPath = NullIfBlank(gameInfo.ReadValue(StringTable.LocalizedText29()).Replace(StringTable.LocalizedText30(), StringTable.LocalizedText18()).Replace(StringTable.LocalizedText31(), StringTable.LocalizedText18()));
            manifest.BeanfunRegistryValueName = NullIfBlank(gameInfo.ReadValue(StringTable.LocalizedText32()));
        }
        catch (Exception ex)
        {
            Logger.Log(ex.Message, false);
        }

        return manifest;
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
