using System.IO.Pipes;
using System.Text;
using Strings;

namespace DORROLIX.Shared.ScatterRemove;

public static class DownloaderPipeNotify
{
    /// <summary>
    /// Never throws: a missing or busy downloader pipe is only logged, so removal does not fail
    /// because the downloader is absent. A blank product id sends nothing.
    /// </summary>
    public static void TryNotifyScatterRemoved(string productId, bool quiet = true)
    {
        if (string.IsNullOrWhiteSpace(productId))
            return;

        // The id is trimmed and the quiet flag is sent as 1 or 0.
        var line = StringPool.GetString19() + StringPool.GetString20() + productId.Trim() + StringPool.GetString21() + (quiet ? 1 : 0);
        try
        {
            using var client = new NamedPipeClientStream(StringPool.GetString22(), StringPool.GetString23(), PipeDirection.Out);
            // Waits at most 2000 ms for the pipe server; on timeout the exception is caught and
            // logged below.
            client.Connect(ScatterRemoveConstants.PipeConnectTimeoutMs);
            // AutoFlush pushes the line into the pipe before the writer and client are disposed.
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine(line);
            ScatterRemoveLog.Write(StringPool.GetString24() + productId);
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write(StringPool.GetString25() + productId + StringPool.GetString26() + ex.Message);
        }
    }

    /// <summary>
    /// Returns false, with productId null or blank, when the first field does not match the message
    /// tag (case-insensitive) or the second field is blank. Quiet is set if any later field is
    /// "1", as TryNotifyScatterRemoved sends it, or contains the quiet marker, so field order after
    /// the id does not matter.
    /// </summary>
    public static bool TryParseScatterRemovedMessage(string message, out string? productId, out bool quiet)
    {
        productId = null;
        quiet = false;
        if (string.IsNullOrWhiteSpace(message))
            return false;

        // Fields are split on '|', so a product id that contains '|' is cut short at that
        // character.
        var parts = message.Trim().Split('|');
        if (parts.Length < 2 || !string.Equals(parts[0], StringPool.GetString19(), StringComparison.OrdinalIgnoreCase))
            return false;

        productId = parts[1].Trim();
        if (string.IsNullOrWhiteSpace(productId))
            return false;
        for (var i = 2; i < parts.Length; i++)
        {
            if (parts[i] == "1" || parts[i].Contains(StringPool.GetString27(), StringComparison.OrdinalIgnoreCase))
                quiet = true;
        }

        return true;
    }
}
