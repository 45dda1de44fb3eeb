using System.Text;

namespace Attributes;

/// <summary>
/// brivolio:/start Scheme sanitize 內部共享實作。
/// </summary>
internal static class GameUriScrubber
{
    private const string GamesSchemePrefix = "brivoliogames://";
    private const string MaskText = "***";

    internal static string SanitizeLogInput(string? input, bool verboseEnabled)
    {
        if (string.IsNullOrEmpty(input))
        {
            // A null input becomes an empty string, so callers never receive null.
            return input ?? string.Empty;
        }

        if (verboseEnabled)
        {
            // Verbose mode skips all masking. Only the length cap is applied.
            return LogTextTruncator.Truncate(input);
        }

        var startPrefix = "brivolio://start";
        var prefixIndex = input.IndexOf(startPrefix, StringComparison.OrdinalIgnoreCase);
        if (prefixIndex < 0)
        {
            return input;
        }

        var scheme = input[..prefixIndex];
        var rest = input[prefixIndex..];
        return scheme + SanitizeUri(rest, false);
    }

    internal static string SanitizeUri(string? uri, bool verboseEnabled = false)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return uri ?? string.Empty;
        }

        if (verboseEnabled)
        {
            return LogTextTruncator.Truncate(uri);
        }

        if (!uri.StartsWith("brivolio://start", StringComparison.OrdinalIgnoreCase))
        {
            return uri;
        }

        // Empty segments such as "&&" are dropped, so the output can be shorter than the input.
        // Everything after the prefix, including any "?", belongs to the first segment's key; the
        // "?" is left out of the key only for the sensitive-key lookup.
        var parts = uri["brivolio://start".Length..].Split(new[] { "&" }, StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder("brivolio://start");
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0)
            {
                sb.Append('&');
            }

            var part = parts[i];
            var eq = part.IndexOf('=');
            // A segment with no "=" or starting with "=" has no key, so it is copied as is and
            // never masked.
            if (eq <= 0)
            {
                sb.Append(part);
                continue;
            }

            var key = part[..eq];
            var value = part[(eq + 1)..];
            // The key is matched ignoring case, so "AccessToken" and "accesstoken" are both
            // masked. The value is fully replaced, whatever its length.
            sb.Append(key).Append('=');
            // 只 mask 敏感 key，其餘欄位原樣輸出。
            sb.Append(SensitiveSchemeKeys.Contains(key.TrimStart('?')) ? MaskText : value);
        }

        return sb.ToString();
    }

    /// <summary>
    /// 預設模式下 brivolio://start query 段中一律覆寫為 *** 的敏感 key。
    /// </summary>
    private static readonly HashSet<string> SensitiveSchemeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "accesstoken", "launchticket", "refreshToken", "authcode",
        "birthday", "idnumber", "phone", "email",
    };
}
