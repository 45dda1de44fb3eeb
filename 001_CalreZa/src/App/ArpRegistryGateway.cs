using CalreZa.Models;
using DORROLIX.Shared.ScatterRemove;

namespace App;

/// <summary>
/// The downloader's entry to the per-user uninstall entries that ScatterArpRegistry keeps.
/// </summary>
internal static class ArpRegistryGateway
{
    /// <summary>
    /// Registers an installed product after its remover bundle was written to the save folder;
    /// the game executable serves as the entry's icon.
    /// </summary>
    internal static bool Register(string productId, ProductData data, ProductSetting setting, string serviceCode, string serviceRegion, string installExecutable)
    {
        return ScatterArpRegistry.TryRegister(productId, data.ProductName, data.Version, data.Publisher,
            setting.FileSavePath, installExecutable, serviceCode, serviceRegion);
    }

    internal static bool Unregister(string productId)
    {
        return ScatterArpRegistry.TryUnregister(productId);
    }

    internal static void HealUninstallStrings()
    {
        ScatterArpRegistry.TryHealEmbeddedUninstallStrings();
    }
}
