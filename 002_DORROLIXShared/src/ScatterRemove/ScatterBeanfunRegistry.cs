/*
 * Deletes one HKCU registry value whose key path and value name come from the manifest. Both
 * fields must be non-blank and must pass the manifest guard's allowlist check before the registry
 * is touched. A missing key or missing value counts as already cleared and returns true, while a
 * failed check or a registry error returns false after logging.
 */
using Microsoft.Win32;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>
/// Removes the product's Beanfun registry value named by the manifest.
/// </summary>
public static class ScatterBeanfunRegistry
{
    public static bool TryClear(ScatterRemoveManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.BeanfunRegistryPath) ||
            string.IsNullOrWhiteSpace(manifest.BeanfunRegistryValueName))
        {
            ScatterRemoveLog.Write($"🔎 [Registry Debug] Skip Beanfun registry cleanup, path or value name is empty: {manifest.ProductId}");
            return false;
        }

        if (!ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted(
                manifest.BeanfunRegistryPath,
                manifest.BeanfunRegistryValueName))
        {
            ScatterRemoveLog.Write(
                $"🔎 [Registry Debug] Skip Beanfun registry cleanup, field is outside the trusted allowlist: {manifest.BeanfunRegistryPath} : {manifest.ProductId}");
            return false;
        }

        try
        {
            // The key is opened writable, which DeleteValue needs.
            using var key = Registry.CurrentUser.OpenSubKey(manifest.BeanfunRegistryPath, true);
            if (key == null)
            {
                return true;
            }

            try
            {
                // throwOnMissing false makes a missing value a no-op, not an exception.
                key.DeleteValue(manifest.BeanfunRegistryValueName, false);
            }
            catch (System.ArgumentException)
            {
                // Value may not exist; treat as success.
            }

            ScatterRemoveLog.Write($"[Registry Store] Cleared Beanfun product registry entry: {manifest.ProductId}");
            return true;
        }
        catch (System.Exception ex)
        {
            ScatterRemoveLog.Write($"[Registry Store] Cleanup of Beanfun product registry entry failed {manifest.ProductId} | {ex.Message}");
            return false;
        }
    }
}
