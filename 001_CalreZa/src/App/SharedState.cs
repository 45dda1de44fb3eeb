using CalreZa.UC;

namespace App;

/// <summary>
/// Holds the game list that the home page created, so dialogs, the pipe listener and the
/// installer can reach it. Null until the home page exists.
/// </summary>
internal static class SharedState
{
    private static UCDownloadList? current;

    internal static UCDownloadList? Current() => current;

    internal static void Current(UCDownloadList list) => current = list;
}
