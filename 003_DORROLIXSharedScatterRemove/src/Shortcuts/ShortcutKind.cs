using DORROLIX.Shared.ScatterRemove;

namespace DORROLIX.Shared.ScatterRemove.Shortcuts;

/// <summary>What kind of shortcut artifact to look for.</summary>
public enum ShortcutKind
{
    /// <summary>
    /// An application shortcut.
    /// </summary>
    App,

    /// <summary>
    /// A web (<c>.url</c>) shortcut.
    /// </summary>
    Web
}
