/*
 * Holds process-wide named boolean flags in a thread-safe dictionary whose keys ignore case, so
 * "Ready" and "READY" are one flag.
 */
using System.Collections.Concurrent;

namespace App
{
    internal static class FlagStore
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> flags = new ConcurrentDictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);

        internal static void SetFlag(string key, bool value)
        {
            flags[key] = value;
        }

        internal static bool TryGetFlag(string key, out bool value)
        {
            // False means the key was never set or was cleared, which differs from a stored false.
            return flags.TryGetValue(key, out value);
        }

        internal static void ClearFlags()
        {
            flags.Clear();
        }
    }
}
