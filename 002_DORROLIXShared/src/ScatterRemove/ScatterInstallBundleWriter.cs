/*
 * Copies the remover's runtime files from a source folder into a game's install folder and writes
 * its manifest there. TryWrite copies first and then writes the manifest. TryHealBundle copies
 * only when a bundle file is missing. It rewrites the manifest only when the file is absent, is
 * untrusted for this product and path, or lacks a main exe name that the caller's manifest has.
 * Both methods stamp the manifest with the normalised install path before writing. Both log errors
 * and return false instead of throwing.
 */
using System.IO;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>將 ScatterRemove 套件複製到安裝目錄並寫入 manifest。</summary>
public static class ScatterInstallBundleWriter
{
    /// <summary>
    /// 從 <paramref name="sourceScatterRemoveExe"/> 所在資料夾複製套件並寫 manifest。
    /// </summary>
    public static bool TryWrite(
        string installLocation,
        ScatterRemoveManifest manifest,
        string sourceScatterRemoveExe)
    {
        try
        {
            var fullPath = Path.GetFullPath(installLocation);
            // Creates the install folder if it is absent, so the copies below have a destination.
            Directory.CreateDirectory(fullPath);

            if (!TryCopyBundleFilesToInstall(sourceScatterRemoveExe, fullPath))
                return false;

            // InstallLocation is set to the normalised path on the caller's manifest object before
            // it is written.
            manifest.InstallLocation = fullPath;
            manifest.WriteTo(fullPath);
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 已安裝套件至 {fullPath}");
            return true;
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 安裝失敗：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 缺套件檔 → 同步；manifest 缺、不可信或缺主 exe 資訊 → 重新寫入。
    /// </summary>
    public static bool TryHealBundle(
        string installLocation,
        ScatterRemoveManifest manifest,
        string dorrolixRootScatterRemoveExe)
    {
        try
        {
            var fullPath = Path.GetFullPath(installLocation);
            // A single missing file is enough to recopy the whole bundle, overwriting the files
            // already there.
            var needsExeSync = ScatterRemoveConstants.BundleFileNames
                .Any(file => !File.Exists(Path.Combine(fullPath, file)));

            // An existing manifest that TryRead cannot read triggers neither branch below and is
            // left in place.
            var needsManifestSeed = !File.Exists(ScatterRemoveManifest.GetManifestPath(fullPath));
            if (!needsManifestSeed &&
                ScatterRemoveManifest.TryRead(fullPath, out var existingSidecar) &&
                existingSidecar != null &&
                !ScatterRemoveManifestGuard.IsTrusted(existingSidecar, manifest.ProductId, fullPath))
            {
                needsManifestSeed = true;
                ScatterRemoveLog.Write(
                    $"[DORROLIXScatterRemove] 安裝目錄 manifest 不可信，重新標記 {manifest.ProductId}：{fullPath}");
            }
            else if (!needsManifestSeed &&
                     ScatterRemoveManifest.TryRead(fullPath, out var existingManifest) &&
                     existingManifest != null &&
                     string.IsNullOrWhiteSpace(existingManifest.GameExecutableFileName) &&
                     !string.IsNullOrWhiteSpace(manifest.GameExecutableFileName))
            {
                needsManifestSeed = true;
                ScatterRemoveLog.Write(
                    $"[DORROLIXScatterRemove] 安裝目錄 manifest 缺少主 exe 資訊，重新標記 {manifest.ProductId}：{fullPath}");
            }

            // When nothing is missing or stale, no file is touched.
            if (!needsExeSync && !needsManifestSeed)
                return true;

            // Files are synced before the manifest, so a failed copy leaves the manifest
            // unwritten.
            if (needsExeSync &&
                !TryCopyBundleFilesToInstall(dorrolixRootScatterRemoveExe, fullPath))
            {
                return false;
            }

            if (needsManifestSeed)
            {
                manifest.InstallLocation = fullPath;
                manifest.WriteTo(fullPath);
                ScatterRemoveLog.Write(
                    $"[DORROLIXScatterRemove] 已寫入 ScatterRemove manifest：{ScatterRemoveManifest.GetManifestPath(fullPath)}");
            }

            return true;
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] HealBundle 失敗：{ex.Message}");
            return false;
        }
    }

    public static string? ResolveDorrolixRootScatterRemoveExe(string? downloaderBaseDirectory)
    {
        if (string.IsNullOrWhiteSpace(downloaderBaseDirectory))
            return null;

        try
        {
            // Looks only in the OriginalDownloader subfolder of the given directory. A missing
            // file or an invalid path gives null.
            var candidate = Path.GetFullPath(Path.Combine(
                downloaderBaseDirectory, "OriginalDownloader", ScatterRemoveConstants.ExecutableFileName));
            return File.Exists(candidate) ? candidate : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryCopyBundleFilesToInstall(
        string sourceScatterRemoveExe,
        string installPath)
    {
        if (string.IsNullOrWhiteSpace(sourceScatterRemoveExe) || !File.Exists(sourceScatterRemoveExe))
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 找不到 OriginalDownloader 的 {ScatterRemoveConstants.ExecutableFileName}：{sourceScatterRemoveExe}");
            return false;
        }

        // Every bundle file is taken from the folder that holds the given exe.
        var sourceDir = Path.GetDirectoryName(Path.GetFullPath(sourceScatterRemoveExe));
        if (string.IsNullOrWhiteSpace(sourceDir))
        {
            ScatterRemoveLog.Write("[DORROLIXScatterRemove] 無法解析來源資料夾");
            return false;
        }

        foreach (var fileName in ScatterRemoveConstants.BundleFileNames)
        {
            // Every bundle file is required, so the first missing source stops the loop. Files
            // copied before it stay in the destination.
            if (!TryCopyBundleFile(sourceDir, installPath, fileName, required: true))
                return false;
        }

        return true;
    }

    private static bool TryCopyBundleFile(
        string sourceDir,
        string installPath,
        string fileName,
        bool required)
    {
        var sourcePath = Path.Combine(sourceDir, fileName);
        if (!File.Exists(sourcePath))
        {
            // An optional file that is absent counts as success and is simply not copied.
            if (required)
            {
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 找不到來源：{sourcePath}");
                return false;
            }

            return true;
        }

        var destPath = Path.Combine(installPath, fileName);
        // overwrite: true replaces older copies, which TryHealBundle depends on when it resyncs.
        File.Copy(sourcePath, destPath, overwrite: true);
        ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 已複製 {fileName} → {installPath}");
        return true;
    }
}
