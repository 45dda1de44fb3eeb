using DORROLIX.Shared.ScatterRemove;
using DORROLIX.Shared.ScatterRemove.Shortcuts;

namespace App;

/// <summary>
/// Creates and removes the desktop and Start-menu shortcuts that the shortcut INI in a game's
/// folder lists. Both return the number of shortcut files written or deleted.
/// </summary>
internal static class ShortcutManager
{
    internal static int CreateShortcuts(string root)
    {
        int created = 0;
        foreach (ShortcutEntry entry in ShortcutIniReader.Parse(root))
        {
            // Invalid entries are skipped; the settings page check lists their errors.
            if (!entry.IsValid)
                continue;

            created += ShortcutFileOperations.CreateLinksForEntry(root, entry, Log, Log);
        }

        return created;
    }

    /// <summary>The removal core's own pass; it logs through ScatterRemoveLog, which the start points at Logger.</summary>
    internal static int RemoveShortcuts(string root) => ScatterShortcutRemover.RemoveFromIni(root);

    private static void Log(string message) => Logger.Log(message, false);
}
