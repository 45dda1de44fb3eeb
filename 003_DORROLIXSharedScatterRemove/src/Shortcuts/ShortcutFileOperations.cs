/*
 * Creates and removes desktop and start-menu shortcuts described by a ShortcutEntry. The public
 * create and remove methods handle each enabled location separately. For each one they resolve the
 * target folder, creating it only when creating, then dispatch on Kind: Web entries are written as
 * plain-text URL files, and all others become shell links made through late-bound COM. Removal
 * deletes only files it recognises as its own: a link whose target lies under the given root, or a
 * URL file whose URL matches the entry's. After a deletion it tries to remove the now-empty
 * subfolder. Per-location failures are logged and counted as zero, never thrown.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Strings;
namespace DORROLIX.Shared.ScatterRemove.Shortcuts
{
  public static class ShortcutFileOperations
  {
    /// <summary>
    /// Returns how many shortcuts were written, from 0 to 2. Each location is attempted
    /// independently, so if both flags are set and the desktop write fails, the start menu is still
    /// tried and the result is 1. A location whose special folder resolves to an empty path is
    /// skipped.
    /// </summary>
    public static int CreateLinksForEntry(string root, ShortcutEntry entry, Action<string>? logInfo = null, Action<string>? logError = null)
    {
      int created = 0;
      if (entry.CreateOnDesktop)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(folderPath))
          created += ShortcutFileOperations.EnsureLinkInBaseFolder(root, entry, folderPath, entry.DesktopFolder, StringPool.GetString108(), logInfo, logError);
      }
      if (entry.CreateOnStartMenu)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (!string.IsNullOrEmpty(folderPath))
          created += ShortcutFileOperations.EnsureLinkInBaseFolder(root, entry, folderPath, entry.StartMenuFolder, StringPool.GetString109(), logInfo, logError);
      }
      return created;
    }

    /// <summary>
    /// Uses the same flags and folders as creation so it looks exactly where creation would have
    /// written. Returns the number of files deleted.
    /// </summary>
    public static int RemoveLinksForEntry(string root, ShortcutEntry entry, Action<string>? logInfo = null, Action<string>? logError = null)
    {
      int removed = 0;
      if (entry.CreateOnDesktop)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(folderPath))
          removed += ShortcutFileOperations.RemoveLinkInBaseFolderIfManaged(root, entry, folderPath, entry.DesktopFolder, StringPool.GetString108(), logInfo, logError);
      }
      if (entry.CreateOnStartMenu)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (!string.IsNullOrEmpty(folderPath))
          removed += ShortcutFileOperations.RemoveLinkInBaseFolderIfManaged(root, entry, folderPath, entry.StartMenuFolder, StringPool.GetString109(), logInfo, logError);
      }
      return removed;
    }

    /// <summary>
    /// Any exception from folder creation, file writing or COM is caught here, logged with section
    /// and location, and turned into 0.
    /// </summary>
    private static int EnsureLinkInBaseFolder(
      string gameRoot,
      ShortcutEntry entry,
      string baseFolder,
      string? subFolder,
      string locationLabel,
      Action<string>? logInfo,
      Action<string>? logError)
    {
      try
      {
        string? shortcutDirectory = ShortcutFileOperations.ResolveShortcutDirectory(baseFolder, subFolder, true);
        if (shortcutDirectory == null)
          return 0;
        if (entry.Kind == ShortcutKind.Web)
          return ShortcutFileOperations.EnsureUrlShortcut(shortcutDirectory, entry, locationLabel, logInfo);
        return ShortcutFileOperations.EnsureLnkShortcut(gameRoot, shortcutDirectory, entry, locationLabel, logInfo);
      }
      catch (Exception ex)
      {
        if (logError != null)
          logError(StringPool.GetString110() + entry.Section + StringPool.GetString111() + locationLabel + StringPool.GetString26() + ex.Message);
        return 0;
      }
    }

    private static int EnsureLnkShortcut(
      string gameRoot,
      string dir,
      ShortcutEntry entry,
      string locationLabel,
      Action<string>? logInfo)
    {
      string linkFullPath = Path.Combine(dir, entry.SanitizedLinkFileNameStem + StringPool.GetString112());
      // A missing icon falls back to the executable. If both are null the null-forgiving
      // dereference below throws, and EnsureLinkInBaseFolder logs the exception.
      string? iconPath = string.IsNullOrEmpty(entry.ResolvedIconFullPath) ? entry.ResolvedExeFullPath : entry.ResolvedIconFullPath;
      // An icon path that already contains a comma passes through unchanged; any other gets a
      // fixed suffix appended.
      string iconWithIndex = iconPath!.Contains(',', StringComparison.Ordinal) ? iconPath : iconPath + StringPool.GetString113();
      // GetDirectoryName gives null or empty for a bare file name or a null path, and then the
      // root is used instead.
      string? workingDir = Path.GetDirectoryName(entry.ResolvedExeFullPath);
      if (string.IsNullOrEmpty(workingDir))
        workingDir = gameRoot;
      ShortcutFileOperations.CreateShellLinkWithIcon(linkFullPath, entry.ResolvedExeFullPath!, entry.Args ?? StringPool.GetString28(), iconWithIndex, workingDir);
      if (logInfo != null)
        logInfo(StringPool.GetString114() + locationLabel + StringPool.GetString33() + linkFullPath);
      return 1;
    }

    private static int EnsureUrlShortcut(
      string dir,
      ShortcutEntry entry,
      string locationLabel,
      Action<string>? logInfo)
    {
      // The icon lines are written only when a resolved icon exists; unlike the link path there is
      // no fallback to the executable.
      string path = Path.Combine(dir, entry.SanitizedLinkFileNameStem + StringPool.GetString115());
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.AppendLine(StringPool.GetString116());
      stringBuilder.AppendLine(StringPool.GetString117() + entry.Url);
      if (!string.IsNullOrEmpty(entry.ResolvedIconFullPath))
      {
        stringBuilder.AppendLine(StringPool.GetString118() + entry.ResolvedIconFullPath);
        stringBuilder.AppendLine(StringPool.GetString119());
      }
      // Written without a BOM; WriteAllText replaces any file already at this path.
      File.WriteAllText(path, stringBuilder.ToString(), new UTF8Encoding(false));
      if (logInfo != null)
        logInfo(StringPool.GetString120() + locationLabel + StringPool.GetString33() + path);
      return 1;
    }

    private static int RemoveLinkInBaseFolderIfManaged(
      string gameRoot,
      ShortcutEntry entry,
      string baseFolder,
      string? subFolder,
      string locationLabel,
      Action<string>? logInfo,
      Action<string>? logError)
    {
      try
      {
        // createIfMissing is false so removal never creates a folder just to look in it; a missing
        // folder yields 0.
        string? shortcutDirectory = ShortcutFileOperations.ResolveShortcutDirectory(baseFolder, subFolder, false);
        if (shortcutDirectory == null)
          return 0;
        if (entry.Kind == ShortcutKind.Web)
          return ShortcutFileOperations.RemoveUrlShortcutIfManaged(baseFolder, shortcutDirectory, entry, locationLabel, logInfo);
        return ShortcutFileOperations.RemoveLnkIfManaged(gameRoot, baseFolder, shortcutDirectory, entry, locationLabel, logInfo);
      }
      catch (Exception ex)
      {
        if (logError != null)
          logError(StringPool.GetString121() + entry.Section + StringPool.GetString111() + locationLabel + StringPool.GetString26() + ex.Message);
        return 0;
      }
    }

    private static int RemoveLnkIfManaged(
      string gameRoot,
      string baseFolder,
      string dir,
      ShortcutEntry entry,
      string locationLabel,
      Action<string>? logInfo)
    {
      // A link is deleted only if its stored target resolves under gameRoot. With root C:\Games\X,
      // a target C:\Games\X\bin\a.exe is removed, but C:\Games\XY\a.exe is kept. A link whose
      // target cannot be read is also kept.
      string path = Path.Combine(dir, entry.SanitizedLinkFileNameStem + StringPool.GetString112());
      if (!File.Exists(path))
        return 0;
      string? targetPath = ShortcutFileOperations.GetShellLinkTargetPath(path);
      if (string.IsNullOrWhiteSpace(targetPath) || !ShortcutFileOperations.IsPathUnderGameRoot(gameRoot, targetPath))
        return 0;
      File.Delete(path);
      if (logInfo != null)
        logInfo(StringPool.GetString122() + locationLabel + StringPool.GetString33() + path);
      // Runs only after a deletion, so a subfolder the link did not empty is left alone.
      ShortcutFileOperations.TryRemoveEmptyDirectory(dir, baseFolder);
      return 1;
    }

    private static int RemoveUrlShortcutIfManaged(
      string baseFolder,
      string dir,
      ShortcutEntry entry,
      string locationLabel,
      Action<string>? logInfo)
    {
      string path = Path.Combine(dir, entry.SanitizedLinkFileNameStem + StringPool.GetString115());
      if (!File.Exists(path))
        return 0;
      string existingUrl = ShortcutFileOperations.NormalizeUrl(ShortcutFileOperations.ReadUrlFromUrlFile(path));
      string expectedUrl = ShortcutFileOperations.NormalizeUrl(entry.Url);
      if (!existingUrl.Equals(expectedUrl, StringComparison.OrdinalIgnoreCase))
      {
        if (logInfo != null)
          logInfo(StringPool.GetString123() + entry.Section + StringPool.GetString124() + path);
        return 0;
      }
      File.Delete(path);
      if (logInfo != null)
        logInfo(StringPool.GetString125() + locationLabel + StringPool.GetString33() + path);
      ShortcutFileOperations.TryRemoveEmptyDirectory(dir, baseFolder);
      return 1;
    }

    /// <summary>
    /// A blank subFolder means the base folder itself; otherwise the trimmed subfolder is combined
    /// with it. If subFolder is rooted, Path.Combine returns it in place of baseFolder. Returns
    /// null for a blank base, or for a missing directory when not creating.
    /// </summary>
    public static string? ResolveShortcutDirectory(string baseFolder, string? subFolder, bool createIfMissing = true)
    {
      if (string.IsNullOrWhiteSpace(baseFolder))
        return null;
      string directory = string.IsNullOrWhiteSpace(subFolder) ? baseFolder : Path.Combine(baseFolder, subFolder.Trim());
      if (!createIfMissing && !Directory.Exists(directory))
        return null;
      if (createIfMissing && !Directory.Exists(directory))
        Directory.CreateDirectory(directory);
      return directory;
    }

    /// <summary>
    /// Trailing separators are trimmed from the root before expanding it. The candidate matches
    /// when it equals the root or starts with the root plus a separator, ignoring case. The
    /// separator is what stops a sibling such as "X2" matching root "X". Any exception, such as one
    /// caused by invalid path characters, gives false.
    /// </summary>
    public static bool IsPathUnderGameRoot(string downloadRoot, string candidatePath)
    {
      try
      {
        string rootFull = Path.GetFullPath(downloadRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        string candidateFull = Path.GetFullPath(candidatePath);
        if (candidateFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase) || candidateFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
          return true;
        return candidateFull.StartsWith(rootFull + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Never deletes the base folder itself, and removes only a directory that exists and has no
    /// entries. Directory.Delete is non-recursive and only one level is tried, so with subfolder
    /// "A\B" the folder A stays. Every error is swallowed.
    /// </summary>
    public static void TryRemoveEmptyDirectory(string dir, string baseFolder)
    {
      try
      {
        string baseFull = Path.GetFullPath(baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (Path.GetFullPath(dir).Equals(baseFull, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(dir))
          return;
        if (Directory.EnumerateFileSystemEntries(dir).Any())
          return;
        Directory.Delete(dir);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Looks up a COM type by ProgID and throws InvalidOperationException if it is not registered.
    /// It then calls a method on the shell object with the link path to get a link object. It sets
    /// four properties in turn from targetPath, args, workingDir and iconWithIndex, then invokes a
    /// parameterless method on the link. All member names come from the string pool.
    /// </summary>
    private static void CreateShellLinkWithIcon(
      string linkFullPath,
      string targetPath,
      string args,
      string iconWithIndex,
      string workingDir)
    {
      Type? shellType = Type.GetTypeFromProgID(StringPool.GetString126());
      if (shellType == null)
        throw new InvalidOperationException(StringPool.GetString127());
      object? shell = Activator.CreateInstance(shellType);
      object link = shellType.InvokeMember(StringPool.GetString128(), BindingFlags.InvokeMethod, null, shell, new object[1]
      {
        linkFullPath
      })!;
      link.GetType().InvokeMember(StringPool.GetString129(), BindingFlags.SetProperty, null, link, new object[1]
      {
        targetPath
      });
      link.GetType().InvokeMember(StringPool.GetString130(), BindingFlags.SetProperty, null, link, new object[1]
      {
        args
      });
      link.GetType().InvokeMember(StringPool.GetString131(), BindingFlags.SetProperty, null, link, new object[1]
      {
        workingDir
      });
      link.GetType().InvokeMember(StringPool.GetString132(), BindingFlags.SetProperty, null, link, new object[1]
      {
        iconWithIndex
      });
      link.GetType().InvokeMember(StringPool.GetString133(), BindingFlags.InvokeMethod, null, link, new object[0]);
    }

    /// <summary>
    /// Opens the link the same way as creation and reads back the property that creation sets from
    /// targetPath. Any failure, including an unregistered type, returns null, which removal treats
    /// as not managed.
    /// </summary>
    private static string? GetShellLinkTargetPath(string path)
    {
      try
      {
        Type? shellType = Type.GetTypeFromProgID(StringPool.GetString126());
        if (shellType == null)
          return null;
        object? shell = Activator.CreateInstance(shellType);
        object link = shellType.InvokeMember(StringPool.GetString128(), BindingFlags.InvokeMethod, null, shell, new object[1]
        {
          path
        })!;
        return link.GetType().InvokeMember(StringPool.GetString129(), BindingFlags.GetProperty, null, link, null) as string;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Returns the trimmed text after the first four characters of the first line starting with the
    /// prefix the writer uses for the URL. Returns null when no line matches or the file cannot be
    /// read.
    /// </summary>
    private static string? ReadUrlFromUrlFile(string path)
    {
      try
      {
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
          string trimmed = line.Trim();
          if (trimmed.StartsWith(StringPool.GetString117(), StringComparison.OrdinalIgnoreCase))
            return trimmed.Substring(4).Trim();
        }
      }
      catch
      {
      }
      return null;
    }

    private static string NormalizeUrl(string? url)
    {
      return string.IsNullOrWhiteSpace(url) ? StringPool.GetString28() : url.Trim().TrimEnd('/');
    }
  }
}
