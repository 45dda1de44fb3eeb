/*
 * Decides which local game files are complete or damaged by comparing them with a torrent's file
 * list and a product manifest of paths, sizes, modification times and SHA-256 hashes. Cheap checks
 * come first: a cached per-path verdict from FlagStore, then size plus modification time, and only
 * then a full streamed hash. ApplyVerificationResult stores FlagStore verdicts and stamps verified
 * files with the manifest time, which lets later FindDamagedFiles and CollectFileStats runs skip
 * rehashing. ScanTorrentFiles, MarkCompletedDownloads and ValidateInstalledFiles apply a time,
 * size and hash sequence to the download and install paths.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BencodeNET.Torrents;
using Core;
using CalreZa.Models;
using Localization;

namespace App;

/// <summary>
/// 透過比對遠端 manifest（EnableTorrentManifestIntegrityCheck）驗證本機檔案完整性。
/// 包含 SHA256 雜湊計算、mtime 比對與個別檔案校驗結果快取。
/// </summary>
internal static class FileVerifier
{
    /// <summary>
    /// Serves as both the FileStream buffer size and the read chunk size, so each read pulls up to
    /// 1 MiB.
    /// </summary>
    private const int ManifestBufferSize = 1024 * 1024;

    /// <summary>
    /// Makes manifest and torrent paths comparable. For example, "\Data\a.pak " becomes
    /// "/Data/a.pak ", then "/Data/a.pak" after Trim, then "Data/a.pak". Null or empty input maps
    /// to the string-table default.
    /// </summary>
    private static string NormalizeManifestRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return StringTable.LocalizedText18();
        }

        return path.Replace('\\', '/').Trim().TrimStart('/');
    }

    /// <summary>
    /// Runs a linear search, normalizing both sides for every entry and ignoring case. If the
    /// manifest lists a path twice, the first match wins. A null or empty list returns null.
    /// </summary>
    public static FileManifestEntry? FindManifestEntry(IReadOnlyList<FileManifestEntry>? files, string relativePath)
    {
        if (files == null || files.Count == 0)
        {
            return null;
        }

        string key = NormalizeManifestRelativePath(relativePath);
        foreach (FileManifestEntry entry in files)
        {
            if (string.Equals(NormalizeManifestRelativePath(entry.Path), key, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// The textual Mtime takes priority: a value without an offset is read as UTC, and any offset
    /// is converted to UTC. MtimeMs is used only when the text is blank or unparseable and the
    /// number is positive. Otherwise the method returns false.
    /// </summary>
    private static bool TryGetManifestModifiedTimeUtc(FileManifestEntry manifest, out DateTime modifiedUtc)
    {
        modifiedUtc = default;
        if (!string.IsNullOrWhiteSpace(manifest.Mtime))
        {
            const DateTimeStyles ds = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            if (DateTimeOffset.TryParse(manifest.Mtime, CultureInfo.InvariantCulture, ds, out DateTimeOffset parsed))
            {
                modifiedUtc = parsed.UtcDateTime;
                return true;
            }
        }
        if (manifest.MtimeMs > 0)
        {
            modifiedUtc = DateTimeOffset.FromUnixTimeMilliseconds(manifest.MtimeMs).UtcDateTime;
            return true;
        }
        return false;
    }

    private static bool ManifestTimeRoughlyEqual(DateTime a, DateTime b)
    {
        // The gap must be strictly under two seconds. A 1.5 s gap counts as equal; exactly 2 s
        // does not.
        return Math.Abs((a - b).TotalSeconds) < 2;
    }

    /// <summary>
    /// Returns false only when the manifest has no usable time, which sends the caller back to its
    /// own size checks. Every other path returns true with the verdict in isMatch. Times here are
    /// compared exactly, not within the two-second window.
    /// </summary>
    private static bool IsFileMatchingManifest(FileInfo fi, long expectedSize, FileManifestEntry manifest, out bool isMatch, out long effectiveFileSize)
    {
        isMatch = false;
        effectiveFileSize = fi.Length;
        if (!TryGetManifestModifiedTimeUtc(manifest, out DateTime manifestTimeUtc))
        {
            return false;
        }

        // A file written after the manifest time is judged on size alone, with no hash. For
        // example, with an expected size of 100 bytes, a 120-byte file matches and a 90-byte file
        // does not.
        if (fi.LastWriteTimeUtc > manifestTimeUtc)
        {
            isMatch = fi.Length >= expectedSize;
            effectiveFileSize = fi.Length;
            return true;
        }
        // A file older than the manifest time is always treated as not matching.
        if (fi.LastWriteTimeUtc < manifestTimeUtc)
        {
            isMatch = false;
            effectiveFileSize = fi.Length;
            return true;
        }

        // When the times are identical, the size must equal the manifest size exactly before any
        // hash is taken.
        if (fi.Length != manifest.SizeInBytes)
        {
            isMatch = false;
            effectiveFileSize = fi.Length;
            return true;
        }

        // Without a manifest hash, identical time and size are enough, still subject to the
        // expected-size floor.
        if (string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            isMatch = fi.Length >= expectedSize;
            effectiveFileSize = fi.Length;
            return true;
        }

        try
        {
            string actual = CalculateSha256(fi.FullName);
            isMatch = actual.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase) && !(fi.Length < expectedSize);
            effectiveFileSize = fi.Length;
            return true;
        }
        catch
        {
            // A read or hash failure is reported as a definite mismatch, not as "no decision", so
            // the caller does not fall back to size checks.
            isMatch = false;
            effectiveFileSize = fi.Length;
            return true;
        }
    }

    /// <summary>
    /// 比對種子檔案清單與本機檔案，統計已完成的檔案數與已下載位元組，並列出大小超出的檔案。
    /// </summary>
    public static (int validFileCountBeforeRedownload, long initialDownloadedBytes, bool allMatch, List<FileInfo> oversizedFiles) ScanTorrentFiles(
        MultiFileInfoList fileList, TempFileInfo tempFileInfo, string gamePath, ProductData data, int mode)
    {
        // Only files larger than the torrent size in modes other than 1 are collected here, so
        // callers can deal with them separately.
        List<FileInfo> oversized = [];
        int validFileCountBeforeRedownload = 0;
        long initialDownloadedBytes = 0;
        bool allLocalFilesMatch = true;
        // The manifest check runs only in mode 1, with the config switch on and a non-empty
        // manifest. Otherwise only sizes are compared.
        bool experimentalManifestCheck = mode == 1
            && AppState.Config.EnableTorrentManifestIntegrityCheck
            && data.Files is { Count: > 0 };

        foreach (MultiFileInfo torrentFile in fileList)
        {
            // Both sides go through Path.GetFullPath so different spellings of the same location
            // compare equal, ignoring case.
            string targetPath = Path.GetFullPath(Path.Combine(gamePath, TorrentPathHelper.GetFullPath(torrentFile)));
            FileInfo? fi = tempFileInfo.FileList.FirstOrDefault(f =>
                string.Equals(Path.GetFullPath(f.FullName), targetPath, StringComparison.OrdinalIgnoreCase));
            // A torrent file with no local counterpart adds no bytes and no valid count, and it
            // clears allMatch.
            if (fi == null)
            {
                allLocalFilesMatch = false;
                continue;
            }

            if (experimentalManifestCheck)
            {
                FileManifestEntry? manifest = FindManifestEntry(data.Files!, TorrentPathHelper.GetFullPath(torrentFile));
                // If there is no manifest entry, the file no longer exists, or there is no
                // manifest time, control falls through to the size comparison below.
                if (manifest is not null
                    && File.Exists(targetPath)
                    && IsFileMatchingManifest(fi, torrentFile.FileSize, manifest, out bool isMatch, out long effective))
                {
                    // Bytes are capped at the torrent size. For example, with a torrent size of
                    // 100, a 130-byte local file adds 100, while a 60-byte file adds 60 even
                    // though it is not counted as valid.
                    initialDownloadedBytes += Math.Min(effective, torrentFile.FileSize);
                    if (isMatch)
                    {
                        validFileCountBeforeRedownload++;
                    }
                    else
                    {
                        allLocalFilesMatch = false;
                    }

                    continue;
                }
            }

            // Example with a torrent size of 100 and a local file of 120: mode 1 counts the file
            // as valid and adds 100 bytes. Any other mode adds no bytes and lists the file in
            // oversized, leaving allMatch untouched.
            if (fi.Length > torrentFile.FileSize)
            {
                if (mode == 1)
                {
                    validFileCountBeforeRedownload++;
                    initialDownloadedBytes += torrentFile.FileSize;
                }
                else
                {
                    oversized.Add(fi);
                }
            }
            else if (fi.Length == torrentFile.FileSize)
            {
                initialDownloadedBytes += fi.Length;
                validFileCountBeforeRedownload++;
            }
            else
            {
                // A shorter file contributes its partial length and clears allMatch. For example,
                // 40 of 100 bytes adds 40.
                allLocalFilesMatch = false;
                initialDownloadedBytes += fi.Length;
            }
        }

        return (validFileCountBeforeRedownload, initialDownloadedBytes, allLocalFilesMatch, oversized);
    }

    /// <summary>
    /// Streams the file in 1 MiB chunks, checks cancellation after each read, and returns the
    /// digest with each byte formatted by a string-table format string. Opening with FileShare.Read
    /// fails if another handle already has the file open for writing.
    /// </summary>
    private static string CalculateSha256(string path, CancellationToken cancellationToken = default)
    {
        using SHA256 sha256 = SHA256.Create();
        using FileStream stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            ManifestBufferSize,
            FileOptions.SequentialScan);

        byte[] buffer = new byte[ManifestBufferSize];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            sha256.TransformBlock(buffer, 0, read, null, 0);
        }

        // Finalizing with an empty block is required before Hash is populated.
        sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        byte[] hash = sha256.Hash!;
        StringBuilder sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            sb.Append(b.ToString(StringTable.LocalizedText104(), CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>驗證檔案 SHA256 並記錄結果；相符時把 mtime 設為 manifest 值。</summary>
    internal static void ApplyVerificationResult(string savePath, FileManifestEntry entry)
    {
        // Entries without a hash, or whose path normalizes to empty, leave FlagStore untouched.
        if (string.IsNullOrWhiteSpace(entry.Sha256))
        {
            return;
        }

        string normalized = NormalizeManifestRelativePath(entry.Path);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        try
        {
            bool ok = CalculateSha256(savePath).Equals(entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            // The verdict is cached under the normalized path whether it passes or fails.
            // FindDamagedFiles and CollectFileStats then treat the path as decided without hashing
            // it again.
            FlagStore.SetFlag(normalized, ok);
            if (!ok)
            {
                Logger.Log(StringTable.LocalizedText105() + normalized, false);
                return;
            }

            // Only verified files with a positive MtimeMs get the manifest time, which lets later
            // size-and-time checks pass within the two-second window. A failure to set the time is
            // ignored.
            if (entry.MtimeMs <= 0)
            {
                return;
            }

            try
            {
                DateTime t = DateTimeOffset.FromUnixTimeMilliseconds(entry.MtimeMs).UtcDateTime;
                File.SetLastWriteTimeUtc(savePath, t);
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Hash failures are only logged. No flag is stored, so the next scan hashes the file
            // again.
            Logger.Log(StringTable.LocalizedText106() + normalized + StringTable.LocalizedText53() + ex.Message, false);
        }
    }

    /// <summary>manifest 中是否帶有任一筆 SHA256。</summary>
    public static bool HasManifestFiles(ProductData data)
    {
        List<FileManifestEntry>? files = data.Files;
        // Needs only one entry with a hash. Entries with a hash but no path count here, unlike in
        // CountValidEntries.
        return files is not null && files.Any(static f => !string.IsNullOrWhiteSpace(f.Sha256));
    }

    /// <summary>Manifest 中可驗證項目（路徑與 SHA256 皆非空）數量。</summary>
    public static int CountValidEntries(ProductData data)
    {
        List<FileManifestEntry>? files = data.Files;
        if (files is null || files.Count == 0)
        {
            return 0;
        }

        int n = 0;
        foreach (FileManifestEntry f in files)
        {
            if (!string.IsNullOrWhiteSpace(f.Path) && !string.IsNullOrWhiteSpace(f.Sha256))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>種子中所有檔案的正規化相對路徑（不分大小寫）。</summary>
    public static HashSet<string> GetTorrentPathSet(MultiFileInfoList fileList)
    {
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (MultiFileInfo file in fileList)
        {
            paths.Add(NormalizeManifestRelativePath(TorrentPathHelper.GetFullPath(file)));
        }

        return paths;
    }

    /// <summary>
    /// 依 manifest 平行檢查本機檔案，回傳不在本次更新中、缺檔或雜湊不符的檔案。
    /// </summary>
    public static IReadOnlyList<NamedItem> FindDamagedFiles(
        string gamePath,
        ProductData data,
        IReadOnlySet<string> expectedRelativePaths,
        Action<int, int>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        List<FileManifestEntry>? files = data.Files;
        // Returns an empty list when no entry carries a hash, before any disk access or logging.
        if (files is null || files.Count == 0 || !HasManifestFiles(data))
        {
            return Array.Empty<NamedItem>();
        }

        // The count uses the same path-and-hash filter as the list below, so the last processed
        // item reports n equal to total.
        int total = CountValidEntries(data);
        List<FileManifestEntry> list = files
            .Where(static f => !string.IsNullOrWhiteSpace(f.Path) && !string.IsNullOrWhiteSpace(f.Sha256))
            .ToList();
        // Sorting only sets the order in which items are handed to workers. Results land in a
        // ConcurrentBag, so the returned list is not in sorted order.
        list.Sort(static (a, b) =>
            string.Compare(NormalizeManifestRelativePath(a.Path), NormalizeManifestRelativePath(b.Path), StringComparison.OrdinalIgnoreCase));

        // The degree of parallelism comes from PathUtils for the drive holding gamePath, and it is
        // logged along with a description of that drive.
        int maxDeg = PathUtils.GetMaxDegreeOfParallelism(gamePath);
        string diskDetail = PathUtils.GetDriveDescription(gamePath);
        string diskRoot = Path.GetPathRoot(Path.GetFullPath(gamePath)) ?? gamePath;
        Logger.Log(
            StringTable.LocalizedText107() + total + StringTable.LocalizedText108() + maxDeg + StringTable.LocalizedText109() + diskDetail + StringTable.LocalizedText110() + diskRoot,
            false);

        ConcurrentBag<NamedItem> damagedFiles = [];
        // These counters are shared across workers and changed only through Interlocked. They feed
        // the summary log line after the loop.
        int cacheHitCount = 0;
        int timestampMatchCount = 0;
        int processedCount = 0;
        int rehashCount = 0;
        long scanStartMs = Environment.TickCount64;
        Parallel.ForEach(
            list,
            new ParallelOptions { MaxDegreeOfParallelism = maxDeg, CancellationToken = cancellationToken },
            entry =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                string rel = NormalizeManifestRelativePath(entry.Path);
                // expectedRelativePaths must hold normalized paths such as GetTorrentPathSet
                // produces. A manifest entry outside the set is reported at Low priority without
                // touching the disk.
                if (!expectedRelativePaths.Contains(rel))
                {
                    damagedFiles.Add(new NamedItem(rel, ItemPriority.Low));
                }
                else
                {
                    string full = Path.GetFullPath(Path.Combine(gamePath, rel.Replace('/', Path.DirectorySeparatorChar)));
                    if (!File.Exists(full))
                    {
                        // Missing files are reported at Normal priority. Cached failures, hash
                        // mismatches and unreadable files are reported at High.
                        damagedFiles.Add(new NamedItem(rel, ItemPriority.Normal));
                    }
                    else
                    {
                        bool mustShaHash;
                        // A cached verdict decides without any I/O. A cached pass adds nothing to
                        // the results.
                        if (FlagStore.TryGetFlag(rel, out bool cachedOk))
                        {
                            Interlocked.Increment(ref cacheHitCount);
                            if (!cachedOk)
                            {
                                damagedFiles.Add(new NamedItem(rel, ItemPriority.High));
                            }

                            mustShaHash = false;
                        }
                        else if (entry.MtimeMs > 0 && entry.SizeInBytes > 0)
                        {
                            // Hashing is skipped only when the size matches exactly and the time
                            // is within two seconds. If either manifest value is zero or negative,
                            // the file is always hashed.
                            FileInfo info = new(full);
                            DateTime manifestUtc = DateTimeOffset.FromUnixTimeMilliseconds(entry.MtimeMs).UtcDateTime;
                            if (info.Length == entry.SizeInBytes && ManifestTimeRoughlyEqual(info.LastWriteTimeUtc, manifestUtc))
                            {
                                Interlocked.Increment(ref timestampMatchCount);
                                mustShaHash = false;
                            }
                            else
                            {
                                mustShaHash = true;
                            }
                        }
                        else
                        {
                            mustShaHash = true;
                        }

                        if (mustShaHash)
                        {
                            Interlocked.Increment(ref rehashCount);
                            try
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                string actual = CalculateSha256(full, cancellationToken);
                                cancellationToken.ThrowIfCancellationRequested();
                                if (!actual.Equals(entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    damagedFiles.Add(new NamedItem(rel, ItemPriority.High));
                                }
                                else if (entry.MtimeMs > 0)
                                {
                                    try
                                    {
                                        // On a hash match, the file is stamped with the manifest
                                        // time so the next scan can take the cheaper time-and-size
                                        // path. No FlagStore verdict is written here.
                                        DateTime desired = DateTimeOffset.FromUnixTimeMilliseconds(entry.MtimeMs).UtcDateTime;
                                        File.SetLastWriteTimeUtc(full, desired);
                                    }
                                    catch
                                    {
                                        // 忽略無法調整時間的狀況，完整性校驗已通過。
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation is rethrown so Parallel.ForEach stops and surfaces
                                // it to the caller. Any other exception is logged and the file is
                                // marked damaged.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(StringTable.LocalizedText392() + rel + StringTable.LocalizedText53() + ex.Message, false);
                                damagedFiles.Add(new NamedItem(rel, ItemPriority.High));
                            }
                        }
                    }
                }

                int n = Interlocked.Increment(ref processedCount);
                // Progress fires every 25 items and once at the end. For example, a total of 60
                // gives calls at 25, 50 and 60. The callback runs on worker threads.
                if (onProgress is not null && (n % 25 == 0 || n == total))
                {
                    onProgress(n, total);
                }
            });

        long scanElapsedMs = Environment.TickCount64 - scanStartMs;
        Logger.Log(
            StringTable.LocalizedText111() + scanElapsedMs + StringTable.LocalizedText112() + cacheHitCount + StringTable.LocalizedText113() + timestampMatchCount + StringTable.LocalizedText114() + rehashCount + StringTable.LocalizedText115() + damagedFiles.Count,
            false);

        return damagedFiles.ToList();
    }

    /// <summary>
    /// 檢查時間與大小皆與 manifest 相符的已安裝檔案，雜湊不符時回傳 false 並帶出訊息。
    /// </summary>
    public static bool ValidateInstalledFiles(string gamePath, ProductData data, out string error)
    {
        // error keeps the string-table default unless a mismatch is found.
        error = StringTable.LocalizedText18();
        List<FileManifestEntry>? files = data.Files;
        if (files is null || files.Count == 0)
        {
            // A product with no manifest is treated as valid.
            return true;
        }

        foreach (FileManifestEntry entry in files)
        {
            if (string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Sha256))
            {
                continue;
            }

            string full = Path.GetFullPath(Path.Combine(gamePath, entry.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!File.Exists(full))
            {
                continue;
            }

            FileInfo info = new(full);
            // Only files that already look installed, with the time within two seconds and the
            // exact size, are hashed. Missing, differing or unreadable files are skipped rather
            // than failed, so only files that appear current but whose content differs cause a
            // false result.
            if (!TryGetManifestModifiedTimeUtc(entry, out DateTime manifestUtc)
                || !ManifestTimeRoughlyEqual(info.LastWriteTimeUtc, manifestUtc)
                || info.Length != entry.SizeInBytes)
            {
                continue;
            }

            string actual;
            try
            {
                actual = CalculateSha256(full);
            }
            catch
            {
                continue;
            }

            if (!actual.Equals(entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                error = StringTable.LocalizedText116();
                // Stops at the first mismatch; later entries are not checked.
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 統計 manifest 中可驗證檔案的狀態：總數、快取命中、時間與大小相符、需雜湊、缺檔、時間或大小不符。
    /// </summary>
    internal static Rectangle CollectFileStats(string gamePath, ProductData data)
    {
        // The Rectangle's six fields serve as counters. Left counts verifiable entries; Height
        // counts missing files; Top counts cached verdicts; Right counts size-and-time matches;
        // Width counts size or time differences; Bottom counts entries without a positive time or
        // size. Each verifiable entry increments Left and exactly one other field.
        Rectangle stats = new();
        List<FileManifestEntry>? files = data.Files;
        if (files is null || files.Count == 0)
        {
            return stats;
        }

        foreach (FileManifestEntry entry in files)
        {
            if (string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Sha256))
            {
                continue;
            }

            stats.Left++;
            string rel = NormalizeManifestRelativePath(entry.Path);
            string full = Path.GetFullPath(Path.Combine(gamePath, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!File.Exists(full))
            {
                stats.Height++;
                continue;
            }

            // Existence is checked before the cache, in the same order as FindDamagedFiles, so a
            // missing file is counted as missing even if it has a cached verdict.
            if (FlagStore.TryGetFlag(rel, out _))
            {
                stats.Top++;
                continue;
            }

            if (entry.MtimeMs > 0 && entry.SizeInBytes > 0)
            {
                FileInfo info = new(full);
                DateTime manifestUtc = DateTimeOffset.FromUnixTimeMilliseconds(entry.MtimeMs).UtcDateTime;
                if (info.Length == entry.SizeInBytes && ManifestTimeRoughlyEqual(info.LastWriteTimeUtc, manifestUtc))
                {
                    stats.Right++;
                }
                else
                {
                    stats.Width++;
                }

                continue;
            }

            stats.Bottom++;
        }

        return stats;
    }

    /// <summary>
    /// Sets Completed, and on success CompletedFileSize, for each download whose manifest entry and
    /// saved file both exist. Downloads lacking either, or whose entry has no usable time, keep
    /// their current values.
    /// </summary>
    public static void MarkCompletedDownloads(ProductData data, List<DownloadFileInfo> downloadFiles)
    {
        List<FileManifestEntry>? files = data.Files;
        if (files is null || files.Count == 0)
        {
            return;
        }

        foreach (DownloadFileInfo file in downloadFiles)
        {
            // The lookup uses FileName, which must equal a manifest path after normalization,
            // ignoring case.
            FileManifestEntry? entry = FindManifestEntry(files, file.FileName);
            if (entry is null || !File.Exists(file.FileSavePath))
            {
                continue;
            }

            FileInfo info = new(file.FileSavePath);
            if (!TryGetManifestModifiedTimeUtc(entry, out DateTime manifestTimeUtc))
            {
                continue;
            }

            // A file newer than the manifest time is marked complete when it holds at least the
            // torrent size; its content is not hashed.
            if (info.LastWriteTimeUtc > manifestTimeUtc)
            {
                file.Completed = info.Length >= file.FileSize;
                if (file.Completed)
                    file.CompletedFileSize = file.FileSize;
                continue;
            }

            // A saved file older than the manifest time is never marked complete.
            if (info.LastWriteTimeUtc < manifestTimeUtc)
            {
                file.Completed = false;
                continue;
            }

            // When the times are equal, the size must match the manifest size exactly.
            if (info.Length != entry.SizeInBytes)
            {
                file.Completed = false;
                continue;
            }

            // Without a manifest hash, equal time and size are enough to mark the file complete.
            if (string.IsNullOrWhiteSpace(entry.Sha256))
            {
                file.Completed = true;
                file.CompletedFileSize = file.FileSize;
                continue;
            }

            try
            {
                string actual = CalculateSha256(file.FileSavePath);
                if (actual.Equals(entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    file.Completed = true;
                    file.CompletedFileSize = file.FileSize;
                }
                else
                {
                    // A hash mismatch, like the read failure below, marks the file incomplete and
                    // leaves CompletedFileSize unchanged.
                    file.Completed = false;
                }
            }
            catch
            {
                file.Completed = false;
            }
        }
    }
}
