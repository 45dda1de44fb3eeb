using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core;
using CalreZa.Models;
using Localization;

namespace App;

/// <summary>
/// The settings page's diagnostic scan of one product's folder against its manifest. A file is
/// Ready when its stored result is good or its size and time match, Waiting when it is missing,
/// Active when it must be hashed (or its stored result is bad). Running a scan hashes the chosen
/// files now; Stopped chooses no files and drops the stored results and the product's trust, so
/// the next reload verifies everything again.
/// </summary>
internal static class ModeService
{
    /// <summary>One entry per loaded product: DisplayName is its id, Edition its name.</summary>
    internal static IReadOnlyList<LabelSet> GetModes()
    {
        return (AppState.ProductEntries ?? new List<ProductData>())
            .Where(p => !string.IsNullOrWhiteSpace(p.ProductId))
            .Select(p => new LabelSet { DisplayName = p.ProductId, Edition = p.ProductName ?? string.Empty })
            .ToList();
    }

    /// <summary>No scan while a download or install runs, or without product data and an existing folder.</summary>
    internal static bool IsBlocked(string productId, out string? reason)
    {
        if (AppState.IsBusy)
        {
            reason = StringTable.LocalizedText221();
            return true;
        }

        return !TryGetTarget(productId, out _, out _, out reason);
    }

    internal static Task<ProbeOptions> ProbeAsync(string productId, ScanState filter)
    {
        return Task.Run(() =>
        {
            if (!TryGetTarget(productId, out ProductData? data, out ProductSetting? setting, out string? reason))
                return new ProbeOptions { IsEnabled = false, Reason = reason };

            var probe = new ProbeOptions { IsEnabled = true };
            if (filter != ScanState.Stopped)
                probe.Tags = SelectFiles(data!, setting!.FileSavePath, filter).Select(f => f.Relative).ToList();
            return probe;
        });
    }

    /// <summary>
    /// RetryCount is the number of files hashed; UseCache says stored results were kept (no
    /// force); VerifyHash that hashes were or will be checked; AllowResume that the next download
    /// resumes into the files already there.
    /// </summary>
    internal static Task<DownloadSettings> RunAsync(string productId, ScanState filter, bool force)
    {
        return Task.Run(() =>
        {
            if (!TryGetTarget(productId, out ProductData? data, out ProductSetting? setting, out string? reason))
                return new DownloadSettings { IsEnabled = false, Reason = reason };

            if (filter == ScanState.Stopped)
            {
                FlagStore.ClearFlags();
                setting!.ClearManifestSha256Trust();
                if (force)
                    setting.ClearScatterDownloadTrust();
                WebStartLauncher.TryStopService();
                return new DownloadSettings { IsEnabled = true, VerifyHash = true, AllowResume = !force };
            }

            int hashed = 0;
            bool damaged = false;
            bool missing = false;
            foreach (var file in SelectFiles(data!, setting!.FileSavePath, filter))
            {
                if (!File.Exists(file.FullPath))
                {
                    missing = true;
                    continue;
                }

                if (force || !FlagStore.TryGetFlag(file.Relative, out _))
                {
                    FileVerifier.ApplyVerificationResult(file.FullPath, file.Entry);
                    hashed++;
                }

                damaged |= FlagStore.TryGetFlag(file.Relative, out bool ok) && !ok;
            }

            // A missing or bad file revokes the product's trust, so the next reload offers the
            // repair or download.
            if (damaged || missing)
            {
                setting.ClearManifestSha256Trust();
                WebStartLauncher.TryStopService();
            }

            return new DownloadSettings { IsEnabled = true, RetryCount = hashed, UseCache = !force, VerifyHash = hashed > 0, AllowResume = missing };
        });
    }

    private static bool TryGetTarget(string productId, out ProductData? data, out ProductSetting? setting, out string? reason)
    {
        data = AppState.ProductEntries?.Find(p => p.ProductId == productId);
        setting = AppState.Config.Products.FirstOrDefault(p => p.ProductID == productId);
        reason = null;
        if (data == null)
        {
            reason = StringTable.LocalizedText500();
            return false;
        }

        string root = setting?.FileSavePath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            reason = StringTable.LocalizedText501() + root;
            return false;
        }

        return true;
    }

    /// <summary>The manifest entries with a path and a hash whose file is in the given state.</summary>
    private static IEnumerable<(string Relative, string FullPath, FileManifestEntry Entry)> SelectFiles(ProductData data, string root, ScanState filter)
    {
        foreach (FileManifestEntry entry in data.Files ?? new List<FileManifestEntry>())
        {
            if (string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Sha256))
                continue;

            // The key form FileVerifier stores results under.
            string relative = entry.Path.Replace('\\', '/').Trim().TrimStart('/');
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (StateOf(full, relative, entry) == filter)
                yield return (relative, full, entry);
        }
    }

    private static ScanState StateOf(string fullPath, string relative, FileManifestEntry entry)
    {
        if (!File.Exists(fullPath))
            return ScanState.Waiting;

        if (FlagStore.TryGetFlag(relative, out bool ok))
            return ok ? ScanState.Ready : ScanState.Active;

        var info = new FileInfo(fullPath);
        bool sizeAndTimeMatch = entry.MtimeMs > 0 && entry.SizeInBytes > 0 && info.Length == entry.SizeInBytes
            && Math.Abs((info.LastWriteTimeUtc - DateTimeOffset.FromUnixTimeMilliseconds(entry.MtimeMs).UtcDateTime).TotalSeconds) < 2;
        return sizeAndTimeMatch ? ScanState.Ready : ScanState.Active;
    }
}
