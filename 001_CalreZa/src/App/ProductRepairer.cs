using System;
using System.IO;
using System.Linq;
using Core;
using CalreZa.Models;
using DORROLIX.Shared.ScatterRemove;

namespace App;

/// <summary>
/// Keeps every registered install removable: the remover bundle and its manifest in the install
/// folder are restored when a file is missing or the manifest is untrusted or incomplete.
/// </summary>
internal static class ProductRepairer
{
    internal static void RepairInstalledProducts()
    {
        ScatterRemoveLog.Write = message => Logger.Log(message, false);
        // A missing source only matters where bundle files must be copied; TryHealBundle logs it.
        string source = ScatterInstallBundleWriter.ResolveDorrolixRootScatterRemoveExe(AppContext.BaseDirectory) ?? string.Empty;

        foreach (ProductSetting setting in AppState.Config.Products.ToList())
        {
            if (setting == null || !setting.ScatterInstallRegistryCompleted
                || string.IsNullOrWhiteSpace(setting.FileSavePath) || !Directory.Exists(setting.FileSavePath))
                continue;

            // Product data is not loaded yet at this point, so the manifest comes from the saved
            // setting, the catalogue and the uninstall entry.
            ProductInfo? product = AppState.ProductCatalog?.Products?.FirstOrDefault(p => p.ProductId == setting.ProductID);
            ScatterRemoveManifest manifest = ManifestFactory.BuildManifest(setting.ProductID, null, setting,
                product?.ServiceCode ?? string.Empty, product?.ServiceRegion ?? string.Empty);
            ScatterInstallBundleWriter.TryHealBundle(setting.FileSavePath, manifest, source);
        }
    }
}
