using System;
using System.IO;
using System.Linq;
using Core;
using CalreZa.Models;
using DORROLIX.Shared.ScatterRemove;
using Localization;

namespace App;

/// <summary>
/// Drops the saved install and trust state of products that the remover took away, whether it
/// told this program over the pipe or ran while it was closed.
/// </summary>
internal static class ScatterStateCleaner
{
    /// <summary>
    /// At start: a product counts as removed when its uninstall entry is gone although the
    /// install was registered, or when its trusted folder no longer exists.
    /// </summary>
    internal static void ClearStaleScatterStates()
    {
        bool cleared = false;
        foreach (ProductSetting setting in AppState.Config.Products)
        {
            if (setting == null || !setting.HasScatterClientState() || !IsStale(setting))
                continue;

            Clear(setting);
            cleared = true;
        }

        if (cleared)
            WebStartLauncher.TryStopService();
    }

    /// <summary>The remover reported this product removed.</summary>
    internal static void ClearScatterStateFor(string productId)
    {
        ProductSetting? setting = AppState.Config.Products.FirstOrDefault(p =>
            string.Equals(p.ProductID, productId, StringComparison.OrdinalIgnoreCase));
        if (setting == null)
            return;

        Clear(setting);
        WebStartLauncher.TryStopService();
    }

    private static bool IsStale(ProductSetting setting)
    {
        if (setting.ScatterInstallRegistryCompleted && !ScatterArpRegistry.Exists(setting.ProductID))
            return true;

        string? folder = setting.ScatterDownloadTrustedPath ?? setting.FileSavePath;
        return !string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder);
    }

    private static void Clear(ProductSetting setting)
    {
        setting.ClearScatterClientState();
        setting.ClearManifestSha256Trust();
        Logger.Log(StringTable.LocalizedText27() + setting.ProductID + StringTable.LocalizedText28(), false);
    }
}
