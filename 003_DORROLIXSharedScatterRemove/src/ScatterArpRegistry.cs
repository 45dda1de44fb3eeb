/*
 * Keeps per-user "Add or Remove Programs" entries under HKCU's Uninstall key, one subkey per
 * product ID after the ID has been sanitized into a usable key name. TryRegister first checks that
 * the removal executable already exists inside the install folder, then writes the standard
 * display values, the quoted uninstall commands and three custom values. Exists,
 * TryGetInstallLocation, TryGetDisplayName and TryGetDorrolixServiceInfo reopen that same subkey
 * through the same sanitizer. EnumerateDorrolixProducts and TryHealEmbeddedUninstallStrings scan
 * every sibling subkey and treat only those with a non-blank DorrolixProductId as belonging to
 * this program. The public methods turn registry and IO errors into false, null or an empty list
 * instead of throwing, and the write and delete paths log through ScatterRemoveLog.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace DORROLIX.Shared.ScatterRemove
{
    /// <summary>
    /// 以 Game ID <c>product</c> 為子機碼，在 <c>HKCU\...\Uninstall</c> 管理「新增或移除程式」登錄項目
    /// （<c>Software\Microsoft\Windows\CurrentVersion\Uninstall\{product}</c>）。
    /// Uninstall 指令一律指向安裝目錄內之 <see cref="ScatterRemoveConstants.ExecutableFileName"/>。
    /// 亦寫入 <c>DorrolixProductId</c>、<c>DorrolixServiceCode</c> 與 <c>DorrolixServiceRegion</c>。
    /// </summary>
    public static class ScatterArpRegistry
    {
        /// <summary>
        /// The path is relative to HKCU and ends in a backslash, so a sanitized product key can be
        /// appended directly; opened bare, it is the parent that the scans enumerate.
        /// </summary>
        private const string UninstallSubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// DorrolixProductId holds the raw, unsanitized ID and is the marker the enumeration and
        /// heal scans use to tell this program's entries from other programs' uninstall keys.
        /// </summary>
        public const string ValueDorrolixProductId = "DorrolixProductId";
        public const string ValueDorrolixServiceCode = "DorrolixServiceCode";
        public const string ValueDorrolixServiceRegion = "DorrolixServiceRegion";

        public static bool Exists(string productId)
        {
            string safeKey = SanitizeProductIdForRegistryKey(productId);
            // The sanitizer returns an empty string, never null, for blank input, so the length
            // test is what rejects the ID here, before the registry is touched.
            if (safeKey == null || safeKey.Length == 0)
                return false;
            try
            {
                // The key is opened read-only just to test for it; a registry exception is
                // reported as "not present".
                using var key = Registry.CurrentUser.OpenSubKey(UninstallSubKeyPath + safeKey);
                return key != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryRegister(
            string productId,
            string displayName,
            string version,
            string publisher,
            string installLocation,
            string displayIcon,
            string serviceCode,
            string serviceRegion)
        {
            // Validation runs in this order: key name, install root, executable on disk. Only then
            // is the subkey created, so any failed check returns false without writing an entry.
            string safeKey = SanitizeProductIdForRegistryKey(productId);
            if (safeKey == null || safeKey.Length == 0)
            {
                ScatterRemoveLog.Write(
                    "Uninstall registry: ProductId was empty or invalid after sanitizing path separators; subkey not created. " +
                    "ProductId=" + productId);
                return false;
            }

            try
            {
                // The location is trimmed and made absolute; null means it was blank or could not
                // be parsed as a path.
                string? fullLocation = NormalizeInstallRoot(installLocation);
                if (fullLocation == null)
                {
                    ScatterRemoveLog.Write(
                        "ARP / register: InstallLocation was empty; cannot point UninstallString at DORROLIX-installed exe. ProductId=" + productId);
                    return false;
                }

                // The executable path comes from ScatterRemoveManifest.GetEmbeddedExePath for this
                // root and must already exist, because UninstallString will point at it.
                string embeddedExe = ScatterRemoveManifest.GetEmbeddedExePath(fullLocation);
                if (!File.Exists(embeddedExe))
                {
                    ScatterRemoveLog.Write(
                        "ARP / register: installed DORROLIX exe missing (expected before writing ARP). ProductId=" + productId +
                        " | Path=" + embeddedExe);
                    return false;
                }

                // The full path is quoted so that an install folder with spaces still parses as
                // one program path, for example "C:\Games\My Game\CalvaNex.exe".
                embeddedExe = Path.GetFullPath(embeddedExe);
                string uninstallCommand = "\"" + embeddedExe + "\"";
                // The quiet variant is the same quoted path followed by a -quiet argument;
                // TryHealEmbeddedUninstallStrings builds the identical strings.
                string quietUninstallCommand = "\"" + embeddedExe + "\" -quiet";
                // A blank publisher falls back to a fixed name; any other value is stored trimmed.
                string publisherValue = string.IsNullOrWhiteSpace(publisher) ? "DORROLIX" : publisher.Trim();
                // CreateSubKey also opens an existing key, so registering the same product again
                // overwrites its values in place.
                using var uninstallKey = Registry.CurrentUser.CreateSubKey(UninstallSubKeyPath + safeKey);
                if (uninstallKey == null)
                {
                    ScatterRemoveLog.Write("Uninstall registry: CreateSubKey returned null for ProductId=" + productId);
                    return false;
                }

                // DisplayName falls back to the raw product ID; the other optional strings become
                // empty strings rather than being left unset.
                uninstallKey.SetValue("DisplayName", displayName ?? productId);
                uninstallKey.SetValue("DisplayVersion", version ?? string.Empty);
                uninstallKey.SetValue("Publisher", publisherValue);
                // InstallDate is the local date in yyyyMMdd form and is refreshed on every
                // registration.
                uninstallKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                uninstallKey.SetValue("UninstallString", uninstallCommand);
                uninstallKey.SetValue("QuietUninstallString", quietUninstallCommand);
                uninstallKey.SetValue("InstallLocation", fullLocation);
                uninstallKey.SetValue("DisplayIcon", displayIcon ?? string.Empty);
                // The raw ID is stored even though the key name was sanitized. For example, "a/b"
                // lives under key "a_b" with value "a/b", so reverse lookups return the caller's
                // original ID.
                uninstallKey.SetValue(ValueDorrolixProductId, productId);
                uninstallKey.SetValue(ValueDorrolixServiceCode, serviceCode ?? string.Empty);
                uninstallKey.SetValue(ValueDorrolixServiceRegion, serviceRegion ?? string.Empty);
                // EstimatedSize is written only when the folder size can be computed; if it
                // cannot, any EstimatedSize from an earlier registration is left unchanged.
                if (TryComputeInstalledFolderSizeKb(fullLocation) is uint kb)
                    uninstallKey.SetValue("EstimatedSize", (int)kb, RegistryValueKind.DWord);

                ScatterRemoveLog.Write(
                    "ARP / register: wrote Uninstall entry. ProductId=" + productId +
                    " | InstallLocation=" + fullLocation + " | UninstallString=" + uninstallCommand);
                return true;
            }
            catch (Exception ex)
            {
                ScatterRemoveLog.Write(
                    "Uninstall registry: failed while writing ARP entry. ProductId=" + productId + " | Error=" + ex.Message);
                return false;
            }
        }

        public static bool TryUnregister(string productId)
        {
            string safeKey = SanitizeProductIdForRegistryKey(productId);
            if (safeKey == null || safeKey.Length == 0)
                return false;
            try
            {
                // With throwOnMissingSubKey set to false, a missing key does not throw, so true is
                // returned and the "removed" log line is written even when nothing existed.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallSubKeyPath + safeKey, false);
                ScatterRemoveLog.Write("ARP cleanup: removed uninstall subkey. ProductId=" + productId);
                return true;
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (Exception ex)
            {
                ScatterRemoveLog.Write("ARP cleanup: delete subtree failed. ProductId=" + productId + " | Error=" + ex.Message);
                return false;
            }
        }

        public static string? TryGetInstallLocation(string productId)
        {
            string safeKey = SanitizeProductIdForRegistryKey(productId);
            if (safeKey == null || safeKey.Length == 0)
                return null;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(UninstallSubKeyPath + safeKey);
                // Null is returned when the key is missing, or when the value is absent or not a
                // string.
                return key?.GetValue("InstallLocation") as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 以登錄之 <c>InstallLocation</c> 比對已登記之 DORROLIX 項目，反查其 <c>DorrolixProductId</c>；找不到則為 null。
        /// </summary>
        public static string? TryGetProductIdForInstallLocation(string installLocation)
        {
            // Both the query and each stored location go through the same GetFullPath
            // normalization and are compared case-insensitively. When several entries share a
            // location, the first one enumerated wins.
            string root = NormalizeInstallRoot(installLocation) ?? string.Empty;
            if (root.Length == 0)
                return null;
            foreach (ScatterArpEntry entry in EnumerateDorrolixProducts())
            {
                string entryLocation = NormalizeInstallRoot(entry.InstallLocation) ?? string.Empty;
                if (entryLocation.Length > 0 && string.Equals(entryLocation, root, StringComparison.OrdinalIgnoreCase))
                    return entry.ProductId;
            }
            return null;
        }

        public static string? TryGetDisplayName(string productId)
        {
            string safeKey = SanitizeProductIdForRegistryKey(productId);
            if (safeKey == null || safeKey.Length == 0)
                return null;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(UninstallSubKeyPath + safeKey);
                // Same open-and-read pattern as TryGetInstallLocation, returning null on a missing
                // key or value.
                return key?.GetValue("DisplayName") as string;
            }
            catch
            {
                return null;
            }
        }

        public static (string? serviceCode, string? serviceRegion) TryGetDorrolixServiceInfo(string productId)
        {
            string safeKey = SanitizeProductIdForRegistryKey(productId);
            // The sanitizer never returns null, so checking the length alone is enough here.
            if (safeKey.Length == 0)
                return (null, null);
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallSubKeyPath + safeKey);
                if (key == null)
                    return (null, null);
                // Each value is read on its own, so the tuple can hold a code with a null region
                // or the reverse.
                string? code = key.GetValue(ValueDorrolixServiceCode) as string;
                string? region = key.GetValue(ValueDorrolixServiceRegion) as string;
                return (code, region);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// 列出 HKCU Uninstall 下含 <c>DorrolixProductId</c> 之所有登錄項目。
        /// </summary>
        public static IReadOnlyList<ScatterArpEntry> EnumerateDorrolixProducts()
        {
            // The list is returned even after a failure: it stays empty if the Uninstall parent
            // cannot be read, and is partial if the listing throws partway through.
            var list = new List<ScatterArpEntry>();
            try
            {
                using RegistryKey? parent = Registry.CurrentUser.OpenSubKey(UninstallSubKeyPath);
                if (parent == null)
                    return list;

                // Subkey names are captured once up front, and each name is then opened separately
                // inside its own try block.
                string[] names = parent.GetSubKeyNames();
                foreach (string name in names)
                {
                    try
                    {
                        using RegistryKey? sub = parent.OpenSubKey(name);
                        if (sub == null)
                            continue;
                        // Only entries carrying a non-blank DorrolixProductId are listed; other
                        // programs' uninstall keys are ignored.
                        if (sub.GetValue(ValueDorrolixProductId) is not string pid || string.IsNullOrWhiteSpace(pid))
                            continue;
                        // ProductId is trimmed, but InstallLocation is stored exactly as read from
                        // the registry, without normalization.
                        list.Add(new ScatterArpEntry
                        {
                            ProductId = pid.Trim(),
                            InstallLocation = sub.GetValue("InstallLocation") as string,
                            DisplayName = sub.GetValue("DisplayName") as string,
                        });
                    }
                    catch
                    {
                        // 忽略單筆登錄碼讀取失敗；其餘項目仍繼續讀取
                    }
                }
            }
            catch (Exception ex)
            {
                ScatterRemoveLog.Write("Enumerate DORROLIX Uninstall entries failed during listing subkeys: " + ex.Message);
            }

            return list;
        }

        /// <summary>
        /// 已登錄項目中，<c>UninstallString</c> 未指向安裝目錄之 <see cref="ScatterRemoveConstants.ExecutableFileName"/>
        /// 者，一律改寫 <c>UninstallString</c> 與 <c>QuietUninstallString</c>。
        /// </summary>
        public static void TryHealEmbeddedUninstallStrings()
        {
            // For each marked entry whose installed executable exists, both commands are rewritten
            // when UninstallString differs case-insensitively from the quoted path. The check
            // looks only at UninstallString, so when that matches, QuietUninstallString is left as
            // it is.
            try
            {
                using RegistryKey? parent = Registry.CurrentUser.OpenSubKey(UninstallSubKeyPath);
                if (parent == null)
                    return;

                string[] names = parent.GetSubKeyNames();
                foreach (string name in names)
                {
                    try
                    {
                        using RegistryKey? sub = parent.OpenSubKey(name, writable: true);
                        if (sub == null)
                            continue;
                        if (sub.GetValue(ValueDorrolixProductId) is not string pid || string.IsNullOrWhiteSpace(pid))
                            continue;
                        string? root = NormalizeInstallRoot(sub.GetValue("InstallLocation") as string);
                        if (root == null)
                            continue;
                        string installedExe = Path.GetFullPath(
                            ScatterRemoveManifest.GetEmbeddedExePath(root));
                        // Entries whose executable is not on disk are skipped, so a command is
                        // never pointed at a missing file.
                        if (!File.Exists(installedExe))
                            continue;
                        // These strings must match TryRegister's exactly; otherwise every run
                        // would see a mismatch and rewrite the entry again.
                        string expectedUninstall = "\"" + installedExe + "\"";
                        string expectedQuiet = "\"" + installedExe + "\" -quiet";
                        string currentUninstall = (sub.GetValue("UninstallString") as string) ?? string.Empty;
                        if (string.Equals(currentUninstall, expectedUninstall, StringComparison.OrdinalIgnoreCase))
                            continue;
                        sub.SetValue("UninstallString", expectedUninstall);
                        sub.SetValue("QuietUninstallString", expectedQuiet);
                        ScatterRemoveLog.Write(
                            "ARP / heal: fixed uninstall commands to point at managed DORROLIX-installed exe. ProductId=" + pid +
                            " | Installed=" + installedExe);
                    }
                    catch (Exception ex)
                    {
                        ScatterRemoveLog.Write(
                            "ARP / heal: skipped one entry due to read/write error. KeyName=" + name + " | Error=" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                ScatterRemoveLog.Write("ARP / heal: enumeration aborted. Error=" + ex.Message);
            }
        }

        /// <summary>
        /// The ID is trimmed, and each character that is invalid in a file name or in the explicit
        /// set becomes '_'. For example, " Foo:Bar " becomes "Foo_Bar", and a blank ID becomes an
        /// empty string.
        /// </summary>
        public static string SanitizeProductIdForRegistryKey(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
                return string.Empty;
            // Adding the explicit characters to the platform's invalid-character set guarantees
            // that both slash kinds, the colon and the wildcard characters are replaced, whatever
            // the platform set contains.
            var invalidChars = new HashSet<char>(Path.GetInvalidFileNameChars())
            {
                '\\', '/', ':', '*', '?', '"', '<', '>', '|'
            };
            char[] chars = productId.Trim().ToCharArray();
            for (int index = 0; index < chars.Length; index++)
            {
                if (invalidChars.Contains(chars[index]))
                    chars[index] = '_';
            }

            string cleaned = new string(chars).Trim();
            return cleaned.Length > 0 ? cleaned : string.Empty;
        }

        /// <summary>將安裝路徑正規化為絕對路徑；空白或無效時為 null。</summary>
        private static string? NormalizeInstallRoot(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            try
            {
                // GetFullPath resolves a relative path against the process's current directory.
                return Path.GetFullPath(raw.Trim());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 估算安裝資料夾大小，作為控制台「約略大小」欄位之參考值（單位 KiB，無條件進位）。
        /// </summary>
        private static uint? TryComputeInstalledFolderSizeKb(string installRoot)
        {
            try
            {
                if (!Directory.Exists(installRoot))
                    return null;
                // The sum is recursive over all subfolders. A file whose length cannot be read
                // adds nothing, while a failure in the enumeration itself makes the whole result
                // null.
                long bytes = 0;
                foreach (string file in Directory.EnumerateFiles(
                             installRoot, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        bytes += new FileInfo(file).Length;
                    }
                    catch
                    {
                        // 略過無法讀取者
                    }
                }

                // Bytes are rounded up to whole KiB: 0 gives 0, 1 gives 1, 1024 gives 1 and 1025
                // gives 2.
                long kb = (bytes + 1023L) / 1024L;
                // The KiB count is clamped so the cast to uint below cannot exceed uint.MaxValue.
                if (kb > uint.MaxValue)
                    kb = uint.MaxValue;
                return (uint)kb;
            }
            catch
            {
                return null;
            }
        }
    }
}
