/*
 * Holds the launcher region and an optional game target (service code, service region, update
 * flag) read from two text forms. Parse reads "region|serviceCode|serviceRegion|checkUpdate", the
 * same form ToPipeString writes. Parse06007 starts from Parse(region), then overrides fields from
 * a URL-decoded "serviceCode|serviceRegion|checkUpdate" body. Fields not supplied keep
 * DefaultRegion, empty service fields and CheckUpdate true.
 */
using System;

namespace DORROLIX.Shared.WebStart;

public sealed class WebStartLaunchParameter
{
    private const string DefaultRegion = "TW;Production";

    /// <summary>
    /// Launcher / locale region only.
    /// </summary>
    public string Region { get; private set; } = DefaultRegion;

    public string ServiceCode { get; private set; } = string.Empty;
    public string ServiceRegion { get; private set; } = string.Empty;
    public bool CheckUpdate { get; private set; } = true;

    public bool HasGameTarget =>
        !string.IsNullOrWhiteSpace(ServiceCode) &&
        !string.IsNullOrWhiteSpace(ServiceRegion);

    public static WebStartLaunchParameter Parse(string? parameter)
    {
        var result = new WebStartLaunchParameter();
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return result;
        }

        // "TW|G1|R1|false" sets all four fields, while "TW|G1" sets only Region because the
        // service fields need at least three parts; they are then copied even when blank.
        var parts = parameter.Split('|');
        if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0]))
        {
            result.Region = parts[0];
        }

        if (parts.Length >= 3)
        {
            result.ServiceCode = parts[1] ?? string.Empty;
            result.ServiceRegion = parts[2] ?? string.Empty;
        }

        // bool.TryParse accepts only "true" or "false", ignoring case, so "0" leaves CheckUpdate
        // true.
        if (parts.Length >= 4 && bool.TryParse(parts[3], out var checkUpdate))
        {
            result.CheckUpdate = checkUpdate;
        }

        return result;
    }

    /// <summary>
    /// Parses the pipe body of an external <c>brivoliogames://launch?region=&amp;data=</c> URI.
    /// The query <paramref name="region"/> is the launcher/locale token; <paramref name="data"/> holds
    /// the service code, the service region and the update flag.
    /// </summary>
    public static WebStartLaunchParameter Parse06007(string? region, string? data)
    {
        // The region token itself goes through Parse, so pipes inside it can set service fields
        // that data may then override.
        var result = Parse(region);
        if (string.IsNullOrWhiteSpace(data))
        {
            return result;
        }

        data = System.Net.WebUtility.UrlDecode(data);
        var parts = data.Split('|');
        // Each field overrides only when non-blank, so data "|R1" keeps the service code set from
        // region.
        if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0]))
        {
            result.ServiceCode = parts[0];
        }

        if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
        {
            result.ServiceRegion = parts[1];
        }

        if (parts.Length >= 3 && bool.TryParse(parts[2], out var checkUpdate))
        {
            result.CheckUpdate = checkUpdate;
        }

        return result;
    }

    public string ToPipeString()
    {
        // Without both service fields only Region is written, and Parse reads that back with empty
        // service fields and CheckUpdate true.
        if (!HasGameTarget)
        {
            return Region;
        }

        return $"{Region}|{ServiceCode}|{ServiceRegion}|{CheckUpdate.ToString().ToLowerInvariant()}";
    }
}
