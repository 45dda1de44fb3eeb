/*
 * Deletes one named value under HKCU at the registry path given by the manifest, but only after
 * two gates pass. First, both BeanfunRegistryPath and BeanfunRegistryValueName must be non-blank.
 * Second, ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted must accept the pair. The
 * method returns true when the value was deleted, was already absent, or its key does not exist.
 * It returns false when a gate refuses or the registry call throws. Only the value is removed; the
 * key itself is left in place.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace DORROLIX.Shared.ScatterRemove
{
    /// <summary>
    /// 刪除前清除 manifest 指定之 HKCU Beanfun 登錄值。
    /// <para>登錄路徑須通過允許清單驗證才會刪除。</para>
    /// </summary>
    public static class ScatterBeanfunRegistry
    {
        public static bool TryClear(ScatterRemoveManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(manifest.BeanfunRegistryPath) ||
                string.IsNullOrWhiteSpace(manifest.BeanfunRegistryValueName))
            {
                ScatterRemoveLog.Write(
                    "Beanfun registry clear skipped: BeanfunRegistryPath and BeanfunRegistryValueName must both be non-empty. ProductId=" +
                    manifest.ProductId);
                return false;
            }

            if (!ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted(
                    manifest.BeanfunRegistryPath,
                    manifest.BeanfunRegistryValueName))
            {
                ScatterRemoveLog.Write(
                    "Beanfun registry clear denied: BeanfunRegistryPath is not on the single HKCU Beanfun-prefixed value allowlist. Path=" +
                    manifest.BeanfunRegistryPath + " | ProductId=" + manifest.ProductId);
                return false;
            }

            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                    manifest.BeanfunRegistryPath!,
                    writable: true);
                // A missing key counts as success, because there is nothing left to clear.
                if (key == null)
                    return true;

                try
                {
                    // Because throwOnMissingValue is false, an absent value is not an error; the
                    // ArgumentException catch handles any remaining not-found cases.
                    key.DeleteValue(manifest.BeanfunRegistryValueName!, throwOnMissingValue: false);
                }
                catch (ArgumentException)
                {
                    // 登錄碼已刪除或無此值
                }

                // This log line is written even when the value did not exist.
                ScatterRemoveLog.Write("Beanfun registry clear performed. ProductId=" + manifest.ProductId);
                return true;
            }
            catch (Exception ex)
            {
                ScatterRemoveLog.Write(
                    "Beanfun registry clear failed. ProductId=" + manifest.ProductId + " | Error=" + ex.Message);
                return false;
            }
        }
    }
}
