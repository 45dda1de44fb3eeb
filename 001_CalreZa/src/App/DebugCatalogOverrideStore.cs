/*
 * Keeps an in-memory map from product id to a replacement version string, persists it as indented
 * JSON in a file beside the application, and uses it when building display names and resolving
 * versions. Every read and write checks FeatureGate.IsEnabled, which mirrors
 * DiagnosticLog.IsEnabled. When the gate is off, reads fall back to ProductData.Version and writes
 * return an error text. LoadCatalog clears and refills the map from the file. SetOverride and
 * RemoveOverride change the map first and then rewrite or delete the file, so a failed write
 * leaves memory and disk out of step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CalreZa.Models;
using Localization;

namespace App
{
    /// <summary>
    /// Stores debug catalog version overrides.
    /// Dictionary keeps one override per product.
    /// </summary>
    internal static class VersionCatalog
    {
        /// <summary>
        /// Keys are compared ignoring case, so "Abc" and "abc" share one entry. Keys loaded from
        /// the file are trimmed, but SetOverride stores productId as given, so " abc" and "abc" can
        /// exist side by side.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> Overrides = new(StringComparer.OrdinalIgnoreCase);
        private const string DebugCatalogStorageFileName = "debug_catalog_sim.json";

        /// <summary>
        /// This only initializes the diagnostic log and does not read the override file itself;
        /// Reload or LoadCatalog does that.
        /// </summary>
        internal static void Initialize()
        {
            DiagnosticLog.Initialize();
        }

        internal static void Reload()
        {
            LoadCatalog();
        }

        /// <summary>
        /// Formats product name with version for display, including the override version when one exists for productId.
        /// </summary>
        internal static string BuildDisplayName(string productId, ProductData? productData)
        {
            try
            {
                if (productData == null)
                    return string.Empty;
                string productName = productData.ProductName ?? string.Empty;
                string currentVersion = productData.Version ?? string.Empty;
                // A null name or version becomes empty, so a product with neither yields just the
                // separator text.
                string basic = productName + StringTable.LocalizedText276() + currentVersion;

                if (!FeatureGate.IsEnabled || string.IsNullOrWhiteSpace(productId))
                    return basic;

                if (!Overrides.TryGetValue(productId, out string? overrideVersion) || string.IsNullOrWhiteSpace(overrideVersion))
                    return basic;

                // An override that matches the current version, ignoring case and surrounding
                // spaces, adds nothing. For example, current "1.2" and override " 1.2 " return
                // only the basic string.
                if (string.Equals(overrideVersion.Trim(), currentVersion, StringComparison.OrdinalIgnoreCase))
                    return basic;

                // Otherwise the trimmed override is placed between two localized texts after the
                // basic form. For example, current "1.2" and override "1.3" give name, separator,
                // "1.2", then "1.3" wrapped by those texts.
                return basic + StringTable.LocalizedText277() + overrideVersion.Trim() + StringTable.LocalizedText69();
            }
            catch (Exception ex)
            {
                // The fallback rebuilds the basic form directly, and string concatenation treats a
                // null name or version as empty.
                Log(StringTable.LocalizedText278() + ex.Message);
                if (productData == null)
                    return string.Empty;
                return productData.ProductName + StringTable.LocalizedText276() + productData.Version;
            }
        }

        /// <summary>
        /// Gets the version to use: override if exists, otherwise ProductData.Version.
        /// </summary>
        internal static string ResolveVersion(string productId, ProductData productData)
        {
            if (productData == null)
                return string.Empty;
            // Unlike BuildDisplayName, a null ProductData.Version is returned as is here, not
            // turned into an empty string.
            if (!FeatureGate.IsEnabled)
                return productData.Version;
            if (string.IsNullOrWhiteSpace(productId))
                return productData.Version;
            if (!Overrides.TryGetValue(productId, out string? overrideVersion) || string.IsNullOrWhiteSpace(overrideVersion))
                return productData.Version;
            return overrideVersion;
        }

        /// <summary>
        /// Gets whether the specified product has an override.
        /// </summary>
        internal static bool HasOverride(string productId)
        {
            return FeatureGate.IsEnabled && !string.IsNullOrWhiteSpace(productId) && Overrides.ContainsKey(productId);
        }

        internal static void LoadCatalog()
        {
            try
            {
                if (!FeatureGate.IsEnabled)
                {
                    return;
                }

                // The map is cleared before the file check, so a missing file leaves no overrides.
                // When the gate is off, the earlier entries are kept untouched.
                Overrides.Clear();
                string storagePath = GetStorageFilePath();
                if (!File.Exists(storagePath))
                {
                    return;
                }

                string json = File.ReadAllText(storagePath);
                // The JSON must be a flat object of string values. Any other shape throws, is
                // logged by the catch, and leaves the map already cleared and empty.
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (map == null)
                {
                    return;
                }

                foreach (var kv in map)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                    {
                        continue;
                    }

                    // After trimming, keys that differ only by case or spaces collapse into one,
                    // and the later entry wins. For example, "App" then "app " keep the value of
                    // "app ".
                    Overrides[kv.Key.Trim()] = kv.Value.Trim();
                }

                Log($"{StringTable.LocalizedText279()}{Overrides.Count}");
            }
            catch (Exception ex)
            {
                Log(StringTable.LocalizedText280() + ex.Message);
            }
        }

        /// <summary>
        /// Failures of the logger are swallowed, so the logging inside catch blocks cannot itself
        /// throw out of LoadCatalog or BuildDisplayName.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Logger.Log(message, false);
            }
            catch
            {
            }
        }

        internal static bool SetOverride(string productId, string newVersion, out string? error)
        {
            error = null;
            if (!FeatureGate.IsEnabled)
            {
                error = StringTable.LocalizedText281();
                return false;
            }
            if (string.IsNullOrWhiteSpace(productId))
            {
                error = StringTable.LocalizedText282();
                return false;
            }
            if (string.IsNullOrWhiteSpace(newVersion))
            {
                error = StringTable.LocalizedText283();
                return false;
            }

            newVersion = newVersion.Trim();
            // The map is updated before the save. If the write throws, the new value stays in
            // memory even though false is returned.
            Overrides[productId] = newVersion;

            try
            {
                SaveToDebugCatalogSchema();
                Logger.Log(StringTable.LocalizedText284() + productId + StringTable.LocalizedText285() + newVersion, false);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Log(StringTable.LocalizedText286() + ex.Message, false);
                return false;
            }
        }

        internal static bool SetOverrideWithDefault(string productId, string currentVersion, out string? error)
        {
            // The default override is the current version plus a localized suffix; when the
            // current version is blank, the product id plus that suffix is used instead.
            string baseVersion = string.IsNullOrWhiteSpace(currentVersion) ? productId + StringTable.LocalizedText287() : currentVersion + StringTable.LocalizedText287();
            return SetOverride(productId, baseVersion, out error);
        }

        internal static bool RemoveOverride(string? productId, out string? error)
        {
            error = null;
            if (!FeatureGate.IsEnabled)
            {
                error = StringTable.LocalizedText281();
                return false;
            }

            // A null or blank id removes every override, not just one.
            if (!string.IsNullOrWhiteSpace(productId))
            {
                Overrides.TryRemove(productId, out _);
            }
            else
            {
                Overrides.Clear();
            }

            try
            {
                string storagePath = GetStorageFilePath();
                // The overrides that remain are written back; the file is deleted only when none remain.
                if (!Overrides.IsEmpty)
                    SaveToDebugCatalogSchema();
                else if (File.Exists(storagePath))
                    File.Delete(storagePath);

                // When productId is null, a localized placeholder text is logged in its place.
                Logger.Log(StringTable.LocalizedText288() + (productId ?? StringTable.LocalizedText82()), false);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Log(StringTable.LocalizedText289() + ex.Message, false);
                return false;
            }
        }

        internal static IReadOnlyList<(string, string)> GetOverrides()
        {
            // This copies the entries into a new list, so callers can enumerate it while other
            // threads change the map.
            return Overrides.Select(kv => (kv.Key, kv.Value)).ToList();
        }

        private static void SaveToDebugCatalogSchema()
        {
            string storagePath = GetStorageFilePath();
            // A case-insensitive snapshot of the concurrent map is taken, so the serialized JSON
            // reflects one consistent copy rather than a live enumeration.
            var map = Overrides.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            File.WriteAllText(storagePath, JsonSerializer.Serialize(map, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }

        private static string GetStorageFilePath()
        {
            // The file name comes from the localized string table and is resolved against the
            // application's base directory, not the working directory.
            return Path.Combine(AppContext.BaseDirectory, StringTable.LocalizedText290());
        }
    }

    internal static class FeatureGate
    {
        /// <summary>
        /// The override feature is switched by the diagnostic log's enabled flag and is evaluated
        /// on each access.
        /// </summary>
        internal static bool IsEnabled => DiagnosticLog.IsEnabled;
    }

    internal sealed class LabelSet
    {
        /// <summary>
        /// Both labels start from the same localized default text until they are set.
        /// </summary>
        public string DisplayName { get; set; } = StringTable.LocalizedText18();

        public string Edition { get; set; } = StringTable.LocalizedText18();
    }

    internal sealed class ProbeOptions
    {
        public bool IsEnabled { get; set; }
        public string? Reason { get; init; }
        public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
    }

    internal sealed class DownloadSettings
    {
        public bool IsEnabled { get; set; }
        public string? Reason { get; init; }
        public int RetryCount { get; set; }
        public IReadOnlyList<string> MirrorUrls { get; set; } = Array.Empty<string>();
        public bool UseCache { get; set; }
        public bool VerifyHash { get; set; }
        public bool AllowResume { get; set; }
    }
}
