/*
 * Checks a remote version service for a newer build and builds the launch URI that carries the
 * region and game target. CheckForUpdate takes the installed version from the caller, or else from
 * HKLM. It then fetches a JSON document with Version and PatchFileURL and reports an update only
 * when the server version compares higher and a patch URL is present. NormalizeRegion supplies
 * DefaultRegion for blank input, for both ResolveEnvironment and BuildCmd06007Uri.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace DORROLIX.Shared.Update;

/// <summary>
/// All strings stay empty when the request failed; RawResponse still holds the body when only JSON
/// parsing failed.
/// </summary>
public sealed class UpdateCheckResult
{
    public string CurrentVersion { get; init; } = string.Empty;
    public string ServerVersion { get; init; } = string.Empty;
    public string PatchFileUrl { get; init; } = string.Empty;
    public string RawResponse { get; init; } = string.Empty;
    public bool HasUpdate { get; init; }
}

/// <summary>
/// Update check and cmd06007 environment resolution — shared by Download and WebStart.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Default region when <c>NormalizeRegion</c> gets no region.
    /// </summary>
    public const string DefaultRegion = "TW;Production";

    public const string CheckVersionApi =
        "https://update.example/generic_handlers/CheckVersion.ashx";

    public static string NormalizeRegion(string? region)
    {
        return string.IsNullOrWhiteSpace(region)
            ? DefaultRegion
            : region.Trim();
    }

    public static int ResolveEnvironment(string? region)
    {
        // "qa" or " Qa " gives 0; null, "" and "TW;Production" give 1.
        return NormalizeRegion(region).Equals("Qa", StringComparison.OrdinalIgnoreCase)
            ? 0
            : 1;
    }

    /// <summary>
    /// Read installed version; falls back to (default) when no registry value exists.
    /// </summary>
    public static string ReadInstalledVersion()
    {
        // The plain path is tried first, then WOW6432Node; the first non-null value wins.
        return ReadVersionFromRegistry(@"SOFTWARE\Brivolio\LaunchPlatform")
            ?? ReadVersionFromRegistry(@"SOFTWARE\WOW6432Node\Brivolio\LaunchPlatform")
            ?? "(default)";
    }

    public static UpdateCheckResult CheckForUpdate(string apiUrl, string? currentVersion = null)
    {
        // This setting is process-wide, not limited to this call.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        var installedVersion = currentVersion ?? ReadInstalledVersion();
        var rawResponse = string.Empty;
        var serverVersion = string.Empty;
        var patchFileUrl = string.Empty;

        try
        {
            using var http = new HttpClient();
            // The call blocks on the async result. Any network, HTTP or JSON failure lands in the
            // catch and leaves the remaining strings empty.
            rawResponse = http.GetStringAsync(apiUrl).Result ?? string.Empty;
            using var doc = JsonDocument.Parse(rawResponse);
            if (doc.RootElement.TryGetProperty("Version", out var v))
                serverVersion = v.GetString() ?? string.Empty;
            if (doc.RootElement.TryGetProperty("PatchFileURL", out var p))
                patchFileUrl = p.GetString() ?? string.Empty;
        }
        catch
        {
            // fall through; returned flags no update when version unknown
        }

        return new UpdateCheckResult
        {
            CurrentVersion = installedVersion,
            ServerVersion  = serverVersion,
            PatchFileUrl   = patchFileUrl,
            RawResponse    = rawResponse,
            HasUpdate      = CompareVersions(serverVersion, installedVersion) > 0 && !string.IsNullOrWhiteSpace(patchFileUrl),
        };
    }

    public static string BuildCmd06007Uri(
        string? region,
        string? serviceCode,
        string? serviceRegion,
        bool checkUpdate,
        string? sn = "")
    {
        var normalizedRegion = NormalizeRegion(region);
        var snStr = sn ?? string.Empty;

        var outerData = string.Empty;
        if (!string.IsNullOrWhiteSpace(serviceCode) && !string.IsNullOrWhiteSpace(serviceRegion))
        {
            // "ABC", "TW" and true give data "ABC|TW|true"; if either field is blank, data stays
            // empty. Values go into the URI unencoded.
            outerData = $"{serviceCode}|{serviceRegion}|{checkUpdate.ToString().ToLowerInvariant()}";
        }

        return $"brivoliogames://launch?cmd=launch&region={normalizedRegion}&sn={snStr}&data={outerData}";
    }

    private static string? ReadVersionFromRegistry(string subKey)
    {
        try
        {
            using var reg = Registry.LocalMachine.OpenSubKey(subKey);
            // ToString turns a non-string registry value into text.
            return reg?.GetValue("Version")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static int CompareVersions(string left, string right)
    {
        // When both strings parse as Version, components compare numerically, so "1.10" beats
        // "1.9". Otherwise text is compared ordinally ignoring case: server "2.0" against
        // "(default)" is positive because '2' sorts after '('.
        if (Version.TryParse(left, out var leftVersion) && Version.TryParse(right, out var rightVersion))
        {
            return leftVersion.CompareTo(rightVersion);
        }

        return string.Compare(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
