/*
 * Reads a JSON value as a 64-bit integer whether it arrives as a number, a numeric string or
 * scientific notation, and returns 0 instead of failing. ProductData and FileManifestEntry attach
 * it to their size and timestamp fields. Writing always emits a plain JSON number.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalreZa.Models;

/// <summary>
/// 遊戲清單與 manifest 之檔案大小可能為 JSON 數字、字串或科學記號；一律容錯為 <see cref="System.Int64"/>。
/// </summary>
public sealed class FlexibleInt64JsonConverter : JsonConverter<long>
{
    /// <inheritdoc />
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // Integer tokens in range come back exact. A token such as 1.5e3 fails here and
                // goes on to the double path, giving 1500.
                if (reader.TryGetInt64(out var l))
                {
                    return l;
                }

                if (reader.TryGetDouble(out var d))
                {
                    // The cast truncates toward zero, so 12.9 becomes 12.
                    return (long)d;
                }

                return reader.TryGetDecimal(out var dec) ? (long)dec : 0;

            case JsonTokenType.String:
                var s = reader.GetString();
                if (string.IsNullOrWhiteSpace(s))
                {
                    return 0;
                }

                var ts = s.Trim();
                // Invariant culture keeps parsing independent of the machine locale. " 42 " is
                // trimmed and yields 42, while "1.2E3" falls through to the float parse and yields
                // 1200.
                if (long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lo))
                {
                    return lo;
                }

                if (double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd))
                {
                    return (long)dd;
                }

                return 0;

            case JsonTokenType.Null:
                return 0;

            default:
                return 0;
        }
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}
