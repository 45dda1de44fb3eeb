using System.IO;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>Decides whether a manifest may drive a removal.</summary>
public static class ScatterRemoveManifestGuard
{
    /// <summary>The manifest names this product and records this install folder.</summary>
    public static bool IsTrusted(ScatterRemoveManifest? manifest, string? productId, string? installPath)
    {
        if (manifest == null || string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(installPath))
            return false;

        return SameId(manifest.ProductId, productId) &&
               TryGetFullPath(manifest.InstallLocation, out var recorded) &&
               TryGetFullPath(installPath, out var actual) &&
               string.Equals(recorded, actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Only a named value strictly under one of the allowed HKCU prefixes may be cleared.</summary>
    public static bool IsBeanfunRegistryFieldTrusted(string? registryPath, string? valueName)
    {
        if (string.IsNullOrWhiteSpace(registryPath) || string.IsNullOrWhiteSpace(valueName))
            return false;

        var path = registryPath.Trim();
        return ScatterRemoveConstants.AllowedBeanfunRegistryPathPrefixes.Any(prefix =>
            path.Length > prefix.Length && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The recorded install folder must be the folder the remover runs from. The folder itself need
    /// not exist any more: an already deleted install still resolves.
    /// </summary>
    public static bool TryResolveTrustedInstallPath(
        string? embeddedExeDirectory,
        ScatterRemoveManifest manifest,
        out string? fullPath)
    {
        fullPath = null;
        if (!TryGetFullPath(manifest.InstallLocation, out var recorded) ||
            !TryGetFullPath(embeddedExeDirectory, out var actual))
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 安裝路徑無法解析：{manifest.InstallLocation} | {embeddedExeDirectory}");
            return false;
        }

        if (!string.Equals(recorded, actual, StringComparison.OrdinalIgnoreCase))
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] manifest 安裝路徑「{recorded}」與執行位置不一致：{actual}");
            return false;
        }

        fullPath = recorded;
        return true;
    }

    /// <summary>The manifest id must match the expected id and the uninstall entry of the folder, where given.</summary>
    public static bool TryValidateProductId(ScatterRemoveManifest manifest, string? expectedProductId, string? arpProductId)
    {
        if (!string.IsNullOrWhiteSpace(expectedProductId) && !SameId(manifest.ProductId, expectedProductId))
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 拒絕移除：manifest ProductId「{manifest.ProductId}」與預期不一致：{expectedProductId}");
            return false;
        }

        if (!string.IsNullOrWhiteSpace(arpProductId) && !SameId(manifest.ProductId, arpProductId))
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 拒絕移除：manifest ProductId「{manifest.ProductId}」與 ARP 不一致：{arpProductId}");
            return false;
        }

        return true;
    }

    private static bool SameId(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) &&
        string.Equals(left.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool TryGetFullPath(string? path, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full);
            // Trailing separators are dropped (except on a root) so "C:\Game\" equals "C:\Game".
            fullPath = full.Length > (root?.Length ?? 0)
                ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : full;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
