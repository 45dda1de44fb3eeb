/*
 * Thin wrappers over System.Text.Json; the case-insensitive options are built once and shared by
 * every call that asks for them.
 */
using System.Text.Json;

namespace CalreZa.Utility
{
    /// <summary>
    /// JSON conversion of requests, API answers and the settings file.
    /// </summary>
    public static class ConvertUtilities
    {
        private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

        public static string? JsonSerialize<T>(T value)
        {
            // A null value gives null rather than the JSON text "null".
            return value == null ? null : JsonSerializer.Serialize(value);
        }

        public static T JsonDeserialize<T>(string json, bool caseInsensitive)
        {
            return JsonSerializer.Deserialize<T>(json, caseInsensitive ? CaseInsensitive : null)!;
        }

        public static object? JsonDeserializeObject(string json, Type type)
        {
            // Unlike JsonDeserialize, this always matches property names case-insensitively.
            return JsonSerializer.Deserialize(json, type, CaseInsensitive);
        }
    }
}
