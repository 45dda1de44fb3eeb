using DORROLIX.Shared.ScatterRemove.Shortcuts;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>Removes the desktop and Start-menu shortcuts listed in the install folder's shortcut INI.</summary>
public static class ScatterShortcutRemover
{
    public static int RemoveFromIni(string installRoot)
    {
        var removed = 0;
        foreach (var entry in ShortcutIniReader.Parse(installRoot))
        {
            // An entry whose exe is already gone is not valid, but it still names the link to remove.
            if (string.IsNullOrEmpty(entry.SanitizedLinkFileNameStem))
                continue;

            removed += ShortcutFileOperations.RemoveLinksForEntry(
                installRoot, entry, ScatterRemoveLog.Write, ScatterRemoveLog.Write);
        }

        return removed;
    }
}
