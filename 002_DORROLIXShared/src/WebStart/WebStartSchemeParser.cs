using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROLIX.Shared.WebStart;

/// <summary>
/// Shared parsing for external <c>brivoliogames://</c> launch URIs.
/// </summary>
public static class WebStartSchemeParser
{
    private const string SchemePrefix = "brivoliogames://";

    /// <summary>
    /// Trims the command line and strips trailing slashes when it starts with the scheme.
    /// </summary>
    public static string NormalizeSchemeUri(string? cmdLine)
    {
        if (string.IsNullOrWhiteSpace(cmdLine))
        {
            return cmdLine ?? string.Empty;
        }

        var normalized = cmdLine.Trim();
        if (normalized.StartsWith(SchemePrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Trailing slashes would otherwise end up inside the last argument value.
            normalized = normalized.TrimEnd('/');
        }

        return normalized;
    }

    /// <summary>
    /// Splits the URI into key=value arguments.
    /// </summary>
    public static bool TryParseOuterArgs(string? cmdLine, out IDictionary<string, string>? cmdArgs)
    {
        cmdArgs = null;
        try
        {
            var startupUri = NormalizeSchemeUri(cmdLine);
            if (string.IsNullOrEmpty(startupUri))
            {
                return false;
            }

            // Turning the scheme into '?' lets one split on '?' separate the "launch" segment from
            // the query. Both '?' and '&' separate pairs: "launch?region=TW&data=X" gives
            // region = "TW" and data = "X".
            var queryString = System.Text.RegularExpressions.Regex.Replace(startupUri, System.Text.RegularExpressions.Regex.Escape(SchemePrefix), "?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Segments without '=' are dropped; only the first '=' splits, so values may contain
            // '='.
            cmdArgs = queryString
                .Split(new[] { '?', '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Split(new[] { '=' }, 2))
                .Where(b => b.Length == 2)
                .ToDictionary(b => b[0], b => b[1]);

            return cmdArgs.Count > 0;
        }
        catch
        {
            cmdArgs = null;
            return false;
        }
    }
}
