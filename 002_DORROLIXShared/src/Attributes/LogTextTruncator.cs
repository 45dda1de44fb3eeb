/*
 * Caps log text at a length and masks long base64-like runs. SanitizeLogText masks first, then
 * truncates the masked text; verbose scheme logging calls Truncate alone.
 */
using System.Text.RegularExpressions;

namespace Attributes;

/// <summary>
/// log 文字砍長與 base64 blob 遮罩共用實作。
/// </summary>
internal static class LogTextTruncator
{
    private const int FileLineMax = 16000;

    internal static string Truncate(string text, int maxLength = FileLineMax)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // A 20000-character line with the default cap keeps its first 16000 characters plus
        // "...(truncated)", so the output is slightly longer than the cap.
        return text.Length <= maxLength ? text : text[..maxLength] + "...(truncated)";
    }

    internal static string SanitizeLogText(string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            return Truncate(SanitizeBase64Blobs(text), FileLineMax);
        }

        return text;
    }

    private static string SanitizeBase64Blobs(string text)
    {
        try
        {
            var masked = Base64BlobRegex.Replace(text, "[blob]");
            // Runs of 256 or more characters are already replaced, so this pattern only catches
            // the leftover runs of 128 to 255 characters.
            return Base64SegmentRegex.Replace(masked, "[segment]");
        }
        catch
        {
            // sanitize helper 永不丟例外：異常時回傳原字串，避免影響寫 log。
            return text;
        }
    }

    /// <summary>
    /// A regex timeout throws, and the catch above then returns the text unmasked.
    /// </summary>
    private static readonly Regex Base64BlobRegex = new(@"[A-Za-z0-9+/]{256,}={0,2}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    private static readonly Regex Base64SegmentRegex = new(@"[A-Za-z0-9+/]{128,}={0,2}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
}
