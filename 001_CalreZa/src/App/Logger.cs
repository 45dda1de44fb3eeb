/*
 * Thin front over AppLogger that configures and starts the logging session, formats errors and
 * writes messages. It adds an optional category and a capped product summary.
 */
using CalreZa.Models;
using DORROLIX.Shared.Logging;
using Localization;
using System;
using System.Collections.Generic;
using System.Text;

namespace App
{
    internal static class Logger
    {
        internal static string GetLogDirectory()
        {
            return AppLogger.GetLogDirectoryPath();
        }

        internal static void EnsureLogDirectory()
        {
            AppLogger.EnsureDirectory();
        }

        internal static void InitializeSession(string[] launchArgs)
        {
            // AppLogger is configured before the session starts. The callback passed to
            // InitializeSession then initializes DiagnosticLog and writes one line stating whether
            // it is enabled, with redaction skipped.
            AppLogger.Configure(StringTable.LocalizedText95());
            AppLogger.InitializeSession(launchArgs, () =>
            {
                DiagnosticLog.Initialize();
                AppLogger.Write(StringTable.LocalizedText389() + (DiagnosticLog.IsEnabled ? StringTable.LocalizedText391() : StringTable.LocalizedText390()), new LogOptions
                {
                    SkipRedaction = true
                });
            });
        }

        internal static void LogProducts(IReadOnlyList<ProductData> list)
        {
            if (list == null || list.Count == 0)
            {
                return;
            }
            try
            {
                StringBuilder builder = new StringBuilder(StringTable.LocalizedText96());
                // Writes one line of ProductId=Version; pairs, capped at the first 100 products.
                // With 250 products, 100 pairs are written followed by the overflow text. A null
                // or empty list writes nothing, and any exception while building the line is
                // swallowed, so logging never fails the caller.
                for (int index = 0; index < list.Count && index < 100; index++)
                {
                    ProductData product = list[index];
                    builder.Append(product.ProductId).Append('=').Append(product.Version).Append(';');
                }
                if (list.Count > 100)
                {
                    builder.Append(StringTable.LocalizedText97());
                }
                Log(builder.ToString());
            }
            catch
            {
            }
        }

        internal static string FormatError(string message, Exception ex)
        {
            return AppLogger.FormatException(message, ex);
        }

        internal static void Log(string message, bool categorized = false)
        {
            LogOptions options;
            // Uncategorized messages pass no options at all, while categorized ones carry a single
            // fixed category text.
            if (!categorized)
            {
                options = null;
            }
            else
            {
                options = new LogOptions { Category = StringTable.LocalizedText98() };
            }
            AppLogger.Write(message, options);
        }
    }
}
