/*
 * Picks the log folder from the app's base directory. If that directory is distRoot itself or
 * contains a distRoot folder, the logs go inside distRoot; otherwise they go directly under the
 * base directory.
 */
namespace DORROLIX.Shared.Logging;

public static class LogPathResolver
{
    public static string GetLogDirectoryPath()
    {
        // Trailing separators are trimmed so that Path.GetFileName returns the last folder name
        // instead of an empty string.
        var currentDirectory = AppContext.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var distRoot = "G" + "G" + "M";

        if (string.Equals(Path.GetFileName(currentDirectory), distRoot, StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFullPath(Path.Combine(currentDirectory, "L" + "O" + "G" + "S"));
        }

        var distDirectory = Path.Combine(currentDirectory, distRoot);
        if (Directory.Exists(distDirectory))
        {
            return Path.GetFullPath(Path.Combine(distDirectory, "L" + "O" + "G" + "S"));
        }

        return Path.GetFullPath(Path.Combine(currentDirectory, "L" + "O" + "G" + "S"));
    }

    public static void EnsureDirectory()
    {
        var directory = GetLogDirectoryPath();
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
