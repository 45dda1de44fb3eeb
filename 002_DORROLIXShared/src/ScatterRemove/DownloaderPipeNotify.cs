/*
 * Carries a "product was scatter-removed" event from one process to another over a local named
 * pipe as one text line. TryNotifyScatterRemoved writes "ScatterRemoved|<id>|<1 or 0>" and logs
 * success or failure rather than throwing. TryParseScatterRemovedMessage turns such a line back
 * into the product id and the quiet flag.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace DORROLIX.Shared.ScatterRemove;

public static class DownloaderPipeNotify
{
    /// <summary>
    /// Notifies the Downloader over a named pipe that a product was scatter-removed.
    /// </summary>
    public static void TryNotifyScatterRemoved(
        string productId,
        bool quiet = true)
    {
        if (string.IsNullOrWhiteSpace(productId))
            return;

        // For productId " abc " and quiet true the line is "ScatterRemoved|abc|1"; the id is
        // trimmed and inserted as is.
        var message = $"ScatterRemoved|{productId.Trim()}|{(quiet ? 1 : 0)}";

        try
        {
            using var pipe = new NamedPipeClientStream(
                ".",
                ScatterRemoveConstants.PipeName,
                PipeDirection.Out);
            // Connect throws when no server accepts within the timeout; the catch below logs it,
            // so a missing listener never reaches the caller.
            pipe.Connect(ScatterRemoveConstants.PipeConnectTimeoutMs);
            using var writer = new StreamWriter(pipe, Encoding.UTF8)
            {
                AutoFlush = true,
            };
            writer.WriteLine(message);
            ScatterRemoveLog.Write("已 pipe 通知 Downloader ScatterRemoved " + productId);
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write("無法 pipe 通知 Downloader ScatterRemoved " + productId + " | " + ex.Message);
        }
    }

    public static bool TryParseScatterRemovedMessage(
        string? message,
        out string? productId,
        out bool quiet)
    {
        // Both outs are reset first, so a false return always leaves quiet false; productId is
        // null, or an empty string when the id field is blank.
        productId = null;
        quiet = false;

        if (string.IsNullOrWhiteSpace(message))
            return false;

        var parts = message.Trim().Split('|');
        // "ScatterRemoved|abc" with no flag field is accepted and gives quiet false; a line
        // holding only the tag is rejected.
        if (parts.Length < 2)
            return false;

        if (!string.Equals(parts[0], "ScatterRemoved", StringComparison.OrdinalIgnoreCase))
            return false;

        productId = parts[1].Trim();
        if (string.IsNullOrWhiteSpace(productId))
            return false;

        // quiet is set by a later field that is "1", as TryNotifyScatterRemoved writes it, or
        // that contains "quiet".
        for (var i = 2; i < parts.Length; i++)
        {
            if (parts[i] == "1" || parts[i].Contains("quiet", StringComparison.OrdinalIgnoreCase))
            {
                quiet = true;
            }
        }

        return true;
    }
}
