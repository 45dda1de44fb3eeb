/*
 * Data shapes for one product's download description as bound from JSON. ProductData carries
 * identity, dates, base URL, execution path, size and a per-file manifest of FileManifestEntry
 * items. Derived properties turn these into display text, a download subfolder, an executable path
 * relative to the download root, and torrent names. Size-like numbers go through
 * FlexibleInt64JsonConverter so loosely typed values still bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Localization;

namespace CalreZa.Models
{
    public class ProductData
    {
        [JsonPropertyName("productName")]
        public string ProductName { get; set; } = null!;
        [JsonPropertyName("productId")]
        public string ProductId { get; set; } = null!;
        [JsonPropertyName("version")]
        public string Version { get; set; } = null!;

        [JsonPropertyName("publisher")]
        public string? Publisher { get; set; } = null;

        /// <summary>API 的 <c>publishDate</c>；若為空改讀 <see cref="ReleaseDate"/>。</summary>
        [JsonPropertyName("publishDate")]
        public string? PublishDate { get; set; } = null;

        /// <summary>選用；同 API <c>publishDate</c> 欄位名為 <c>releaseDate</c> 時填此欄。</summary>
        [JsonPropertyName("releaseDate")]
        public string? ReleaseDate { get; set; } = null;

        /// <summary>顯示在遊戲詳情的發行日。</summary>
        public string GetPublishDateDisplay()
        {
            // PublishDate wins over ReleaseDate, and each is trimmed. When both are blank, the
            // StringTable.LocalizedText18 text is returned.
            if (!string.IsNullOrWhiteSpace(PublishDate))
            {
                return PublishDate.Trim();
            }

            if (!string.IsNullOrWhiteSpace(ReleaseDate))
            {
                return ReleaseDate.Trim();
            }

            return StringTable.LocalizedText18();
        }

        private string _BaseUrl = null!;
        [JsonPropertyName("baseUrl")]
        public string BaseUrl
        {
            get
            {
                // The stored value must be set before this getter runs, since EndsWith is called
                // on it directly. The LocalizedText54 suffix is appended only when it is missing,
                // so it never appears twice.
                if (!_BaseUrl.EndsWith(StringTable.LocalizedText54()))
                {
                    return _BaseUrl + StringTable.LocalizedText54();
                }
                else
                {
                    return _BaseUrl;
                }

            }
            set
            {
                _BaseUrl = value;
            }
        }
        [JsonPropertyName("executionPath")]
        public string ExecutionPath { get; set; } = null!;

        public bool TryGetExecutableRelativeToDownloadRoot(out string relative)
        {
            // The out value is preset, so callers get the LocalizedText18 text on every false
            // return.
            relative = StringTable.LocalizedText18();
            if (string.IsNullOrWhiteSpace(ExecutionPath))
            {
                return false;
            }

            // Only '/' separates segments, and empty pieces from leading, trailing or doubled
            // slashes are dropped. "Game/bin/run.exe" gives three segments.
            var segments = ExecutionPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A path with a single segment, such as "run.exe", has nothing below the product
            // folder and returns false.
            if (segments.Length < 2)
            {
                return false;
            }

            // The first segment is the folder that SubPath returns. The remaining segments are
            // rejoined with the LocalizedText54 text, so the example gives "bin" and "run.exe"
            // joined by it.
            relative = string.Join(StringTable.LocalizedText54(), segments.Skip(1));
            return true;
        }

        public string SubPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ExecutionPath))
                {
                    return StringTable.LocalizedText18();
                }

                var parts = ExecutionPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // Returns the first segment, "Game" for "Game/bin/run.exe". A path made only of
                // slashes yields the fallback text.
                return parts.Length > 0 ? parts[0] : StringTable.LocalizedText18();
            }
        }
        public string ExecutionFileName => TryGetExecutableRelativeToDownloadRoot(out var relative) ? relative : StringTable.LocalizedText18();

        [JsonPropertyName("sizeInBytes")]
        [JsonConverter(typeof(FlexibleInt64JsonConverter))]
        public long SizeInBytes { get; set; }

        [JsonPropertyName("cmdInBackground")]
        public string? CmdInBackground { get; set; }

        public string GetCmdInBackground()
        {
            // A missing value gives the fallback text, while a whitespace-only value trims to an
            // empty string.
            return CmdInBackground?.Trim() ?? StringTable.LocalizedText18();
        }

        [JsonPropertyName("files")]
        public List<FileManifestEntry>? Files { get; set; }
        /// <summary>
        /// Same name as TorrentFileName, prefixed with BaseUrl and a path piece; both depend on
        /// ProductId and Version being set.
        /// </summary>
        public string TorrentUrl => $"{BaseUrl}{StringTable.LocalizedText321()}{ProductId}{StringTable.LocalizedText322()}{Version}{StringTable.LocalizedText323()}";
        public string TorrentFileName => $"{ProductId}{StringTable.LocalizedText322()}{Version}{StringTable.LocalizedText323()}";
    }

    public sealed class FileManifestEntry
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = StringTable.LocalizedText18();

        [JsonPropertyName("sizeInBytes")]
        [JsonConverter(typeof(FlexibleInt64JsonConverter))]
        public long SizeInBytes { get; set; }

        [JsonPropertyName("mtimeMs")]
        [JsonConverter(typeof(FlexibleInt64JsonConverter))]
        public long MtimeMs { get; set; }

        [JsonPropertyName("mtime")]
        public string? Mtime { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }
    }
}
