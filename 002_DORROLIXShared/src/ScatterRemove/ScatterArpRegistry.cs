/*
 * Keeps per-user uninstall entries under HKCU's Uninstall key, one sub-key per product, named by
 * SanitizeProductIdForRegistryKey. TryRegister writes the standard display values plus three extra
 * values, among them the raw product id that tags an entry. EnumerateDorrolixProducts,
 * TryGetProductIdForInstallLocation and TryHealEmbeddedUninstallStrings find entries by that tag
 * value rather than by key name. Exists, the getters and TryUnregister open the sanitized key
 * directly. Both uninstall commands start the running process with --remove-scatter and the
 * embedded executable in the install folder. Registry errors are logged or turned into false or
 * null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>
/// One tagged entry as read back by EnumerateDorrolixProducts; ProductId is the trimmed stored tag
/// value, not the key name, and the other two are null when the value is missing or not a string.
/// </summary>
public sealed class ScatterArpEntry
{
    public string ProductId { get; init; } = string.Empty;
    public string? InstallLocation { get; init; }
    public string? DisplayName { get; init; }
}

/// <summary>
/// HKCU scatter install ARP helper.
/// </summary>
public static class ScatterArpRegistry
{
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>
    /// A non-blank string in this value is what marks an uninstall entry for the enumerating and
    /// healing passes.
    /// </summary>
    public const string ValueDorrolixProductId = "DorrolixProductId";
    public const string ValueDorrolixServiceCode = "DorrolixServiceCode";
    public const string ValueDorrolixServiceRegion = "DorrolixServiceRegion";

    public static bool Exists(string productId)
    {
        // A blank id, a missing key or any registry error all give false.
        var safe = SanitizeProductIdForRegistryKey(productId);
        if (string.IsNullOrEmpty(safe))
            return false;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallPath + safe);
            return key != null;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryRegister(
        string productId,
        string? displayName,
        string? version,
        string? publisher,
        string? installLocation,
        string? displayIcon,
        string? serviceCode,
        string? serviceRegion)
    {
        // For "Foo:Bar" the key is "Foo_Bar", while the tag value written below keeps "Foo:Bar".
        var safeId = SanitizeProductIdForRegistryKey(productId);
        if (string.IsNullOrEmpty(safeId))
        {
            ScatterRemoveLog.Write("略過 HKCU scatter ARP 登錄，無法從 productId 判定安全專案 ID: " + productId);
            return false;
        }

        try
        {
            // A relative location is resolved against the current working directory; a blank or
            // unresolvable path aborts registration.
            var fullLocation = NormalizeInstallLocation(installLocation);
            if (string.IsNullOrEmpty(fullLocation))
            {
                ScatterRemoveLog.Write("略過 HKCU scatter ARP 登錄，無安裝路徑: " + productId);
                return false;
            }

            // The entry is written only if the embedded executable exists, since both uninstall
            // commands name it.
            var exePath = ScatterRemoveManifest.GetEmbeddedExePath(fullLocation);
            if (!File.Exists(exePath))
            {
                ScatterRemoveLog.Write("略過 HKCU scatter ARP 登錄，Engine 籤名 EXE 不存在: " + productId + " | " + exePath);
                return false;
            }

            // A full path keeps the uninstall command valid whatever the working directory is. The
            // command starts this downloader, which takes the --remove-scatter switch.
            exePath = Path.GetFullPath(exePath);
            var args = BuildUninstallCommand(exePath, quiet: false);
            // A blank publisher falls back to a fixed default name.
            var safePublisher = string.IsNullOrWhiteSpace(publisher) ? "Brivolio Digital Entertainment" : publisher.Trim();

            // CreateSubKey also opens an existing key, so registering again overwrites values in
            // place; a value not written this time, such as EstimatedSize when the folder cannot
            // be measured, keeps its earlier content.
            using var key = Registry.CurrentUser.CreateSubKey(UninstallPath + safeId);
            if (key == null)
            {
                ScatterRemoveLog.Write("無法開啟 HKCU ARP 子機碼: " + productId);
                return false;
            }

            key.SetValue("DisplayName", displayName ?? productId);
            key.SetValue("DisplayVersion", version ?? string.Empty);
            key.SetValue("Publisher", safePublisher);
            // InstallDate is the local date as yyyyMMdd, refreshed on each registration.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("UninstallString", args);
            key.SetValue("QuietUninstallString", BuildUninstallCommand(exePath, quiet: true));
            key.SetValue("InstallLocation", fullLocation);
            key.SetValue("DisplayIcon", displayIcon ?? string.Empty);
            // The original id is stored, not the sanitized key name, so enumeration returns the id
            // the caller passed, trimmed.
            key.SetValue(ValueDorrolixProductId, productId);
            key.SetValue(ValueDorrolixServiceCode, serviceCode ?? string.Empty);
            key.SetValue(ValueDorrolixServiceRegion, serviceRegion ?? string.Empty);

            // EstimatedSize is a DWORD in kilobytes and is written only when the folder could be
            // measured.
            if (TryEstimateSizeKb(fullLocation) is { } kb)
            {
                key.SetValue("EstimatedSize", (int)kb, RegistryValueKind.DWord);
            }

            ScatterRemoveLog.Write("已登錄 HKCU scatter ARP，供 Downloader 掃描: " +
                productId + " | " + fullLocation + " | " + args);
            return true;
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write("登錄 HKCU scatter ARP 失敗 " + productId + " | " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Deletes the whole sub-key. A missing key does not throw because throwOnMissing is false, and
    /// an ArgumentException is also taken as nothing to delete, so both return true; any other
    /// error returns false.
    /// </summary>
    public static bool TryUnregister(string productId)
    {
        var safeId = SanitizeProductIdForRegistryKey(productId);
        if (string.IsNullOrEmpty(safeId))
            return false;

        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallPath + safeId, false);
            ScatterRemoveLog.Write("已清除 HKCU scatter ARP: " + productId);
            return true;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write("清除 HKCU scatter ARP 失敗 " + productId + " | " + ex.Message);
            return false;
        }
    }

    public static string? TryGetInstallLocation(string productId)
    {
        var safeId = SanitizeProductIdForRegistryKey(productId);
        if (string.IsNullOrEmpty(safeId))
            return null;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallPath + safeId);
            return key?.GetValue("InstallLocation") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A linear scan of the tagged entries. Both sides are normalized to full paths and compared
    /// case-insensitively, and the first match wins, so when two entries share one folder the
    /// earlier key in enumeration order decides.
    /// </summary>
    public static string? TryGetProductIdForInstallLocation(string? installLocation)
    {
        var fullLocation = NormalizeInstallLocation(installLocation);
        if (string.IsNullOrEmpty(fullLocation))
            return null;

        foreach (var row in EnumerateDorrolixProducts())
        {
            var rowLocation = NormalizeInstallLocation(row.InstallLocation);
            if (string.IsNullOrEmpty(rowLocation))
                continue;

            if (string.Equals(rowLocation, fullLocation, StringComparison.OrdinalIgnoreCase))
            {
                return row.ProductId;
            }
        }

        return null;
    }

    public static string? TryGetDisplayName(string productId)
    {
        var safeId = SanitizeProductIdForRegistryKey(productId);
        if (string.IsNullOrEmpty(safeId))
            return null;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallPath + safeId);
            return key?.GetValue("DisplayName") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Either value is null when missing or not a string, and an empty string when TryRegister was
    /// given none.
    /// </summary>
    public static (string? ServiceCode, string? ServiceRegion) TryGetDorrolixServiceInfo(string productId)
    {
        var safeId = SanitizeProductIdForRegistryKey(productId);
        if (string.IsNullOrEmpty(safeId))
            return (null, null);

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallPath + safeId);
            if (key == null)
                return (null, null);

            var code = key.GetValue(ValueDorrolixServiceCode) as string;
            var region = key.GetValue(ValueDorrolixServiceRegion) as string;
            return (code, region);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Enumerates HKCU uninstall entries tagged with a DORROLIX product id.
    /// </summary>
    public static IReadOnlyList<ScatterArpEntry> EnumerateDorrolixProducts()
    {
        var list = new List<ScatterArpEntry>();

        try
        {
            using var uninst = Registry.CurrentUser.OpenSubKey(UninstallPath);
            if (uninst == null)
                return list;

            // Every sub-key of Uninstall is checked, not only those TryRegister wrote; keys
            // without a non-blank tag value are skipped.
            foreach (var keyName in uninst.GetSubKeyNames())
            {
                // A key that fails to open or read is skipped silently so that one bad entry keeps
                // the others; if opening Uninstall itself fails, the error is logged and the list
                // collected so far is returned.
                try
                {
                    using var key = uninst.OpenSubKey(keyName);
                    if (key == null)
                        continue;

                    if (key.GetValue(ValueDorrolixProductId) is not string dorrolixId ||
                        string.IsNullOrWhiteSpace(dorrolixId))
                    {
                        continue;
                    }

                    list.Add(new ScatterArpEntry
                    {
                        ProductId = dorrolixId.Trim(),
                        InstallLocation = key.GetValue("InstallLocation") as string,
                        DisplayName = key.GetValue("DisplayName") as string,
                    });
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write("列舉 HKCU scatter ARP 失敗: " + ex.Message);
        }

        return list;
    }

    /// <summary>
    /// Rewrites outdated uninstall strings of tagged entries to start this downloader with --remove-scatter and the embedded executable.
    /// </summary>
    public static void TryHealEmbeddedUninstallStrings()
    {
        try
        {
            using var uninst = Registry.CurrentUser.OpenSubKey(UninstallPath);
            if (uninst == null)
                return;

            foreach (var keyName in uninst.GetSubKeyNames())
            {
                try
                {
                    // The key is opened writable up front, so missing write access lands in the
                    // per-key catch, which logs the key name and moves on.
                    using var key = uninst.OpenSubKey(keyName, writable: true);
                    if (key == null)
                        continue;

                    if (key.GetValue(ValueDorrolixProductId) is not string dorrolixId || string.IsNullOrWhiteSpace(dorrolixId))
                        continue;

                    var installLocation = NormalizeInstallLocation(key.GetValue("InstallLocation") as string);
                    if (string.IsNullOrEmpty(installLocation))
                        continue;

                    var exePath = Path.GetFullPath(ScatterRemoveManifest.GetEmbeddedExePath(installLocation));
                    if (!File.Exists(exePath))
                        continue;

                    var desiredArgs = BuildUninstallCommand(exePath, quiet: false);
                    var current = key.GetValue("UninstallString") as string ?? string.Empty;
                    // The comparison ignores case and is made against the command for the current
                    // process path, so a write happens only when the stored string differs, for
                    // example after the downloader runs from a new location. QuietUninstallString
                    // is rewritten only together with UninstallString and is never compared on its
                    // own.
                    if (string.Equals(current, desiredArgs, StringComparison.OrdinalIgnoreCase))
                        continue;

                    key.SetValue("UninstallString", desiredArgs);
                    key.SetValue("QuietUninstallString", BuildUninstallCommand(exePath, quiet: true));
                    ScatterRemoveLog.Write("已自癒 Engine scatter ARP: " + dorrolixId + " | " + exePath);
                }
                catch (Exception ex)
                {
                    ScatterRemoveLog.Write("自癒 Engine scatter ARP 略過 " + keyName + " | " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write("枚舉 Engine scatter ARP 以自癒失敗: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces characters that are invalid in a registry sub-key name with '_'.
    /// Returns an empty string for a blank <paramref name="productId"/>.
    /// </summary>
    public static string SanitizeProductIdForRegistryKey(string? productId)
    {
        if (string.IsNullOrWhiteSpace(productId))
            return string.Empty;

        // The platform's invalid file-name characters are merged with an explicit list, so the
        // listed characters are replaced on any platform; the HashSet collapses duplicates.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars())
        {
            '\\', '/', ':', '*', '?', '"', '<', '>', '|',
        };

        // For "  My/Game? " the result is "My_Game_". A replaced character becomes '_', which is
        // not whitespace, so only a blank input gives an empty result.
        var trimmed = productId.Trim().ToCharArray();
        for (var i = 0; i < trimmed.Length; i++)
        {
            if (invalid.Contains(trimmed[i]))
            {
                trimmed[i] = '_';
            }
        }

        var cleaned = new string(trimmed).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? string.Empty : cleaned;
    }

    /// <summary>
    /// The uninstall command: this downloader with --remove-scatter and the embedded executable.
    /// </summary>
    private static string BuildUninstallCommand(string exePath, bool quiet) =>
        $"\"{Environment.ProcessPath}\" --remove-scatter \"{exePath}\"" + (quiet ? " --quiet" : string.Empty);

    /// <summary>
    /// Returns null for a blank path or one that Path.GetFullPath rejects, so callers treat both as
    /// having no location.
    /// </summary>
    private static string? NormalizeInstallLocation(string? installLocation)
    {
        if (string.IsNullOrWhiteSpace(installLocation))
            return null;

        try
        {
            return Path.GetFullPath(installLocation.Trim());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds up the lengths of all files under the folder recursively. A file that cannot be read is
    /// skipped, while a failure of the enumeration itself gives null.
    /// </summary>
    private static uint? TryEstimateSizeKb(string installLocation)
    {
        try
        {
            if (!Directory.Exists(installLocation))
                return null;

            long total = 0;
            foreach (var file in Directory.EnumerateFiles(installLocation, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch
                {
                }
            }

            // Rounds up to whole kilobytes: 1025 bytes gives (1025 + 1023) / 1024 = 2, and an
            // empty folder gives 0. The result is capped at uint.MaxValue.
            var kb = (total + 1023L) / 1024L;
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
