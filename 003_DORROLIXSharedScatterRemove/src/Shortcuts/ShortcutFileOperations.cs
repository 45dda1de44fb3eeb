#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Strings;
namespace DORROLIX.Shared.ScatterRemove.Shortcuts
{
  /// <summary>
  /// Creates and removes shortcut files under the desktop and Start-menu program folders, and
  /// returns how many files were written or deleted.
  /// </summary>
  public static class ShortcutFileOperations
  {
    /// <summary>
    /// Returns 0, 1 or 2, one per location written; a failure in one location is logged and does
    /// not stop the other.
    /// </summary>
    public static int CreateLinksForEntry(string root, ShortcutEntry e, Action<string>? logInfo = null, Action<string>? logError = null)
    {
      int num = 0;
      // A location whose system folder resolves to an empty string is skipped silently.
      if (e.CreateOnDesktop)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(folderPath))
          num += ShortcutFileOperations.EnsureLinkInBaseFolder(root, e, folderPath, e.DesktopFolder, StringPool.GetString108(), logInfo, logError);
      }
      if (e.CreateOnStartMenu)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (!string.IsNullOrEmpty(folderPath))
          num += ShortcutFileOperations.EnsureLinkInBaseFolder(root, e, folderPath, e.StartMenuFolder, StringPool.GetString109(), logInfo, logError);
      }
      return num;
    }

    /// <summary>
    /// Uses the same flags and folders as creation so that removal looks exactly where creation
    /// wrote.
    /// </summary>
    public static int RemoveLinksForEntry(string root, ShortcutEntry e, Action<string>? logInfo = null, Action<string>? logError = null)
    {
      int num = 0;
      if (e.CreateOnDesktop)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(folderPath))
          num += ShortcutFileOperations.RemoveLinkInBaseFolderIfManaged(root, e, folderPath, e.DesktopFolder, StringPool.GetString108(), logInfo, logError);
      }
      if (e.CreateOnStartMenu)
      {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (!string.IsNullOrEmpty(folderPath))
          num += ShortcutFileOperations.RemoveLinkInBaseFolderIfManaged(root, e, folderPath, e.StartMenuFolder, StringPool.GetString109(), logInfo, logError);
      }
      return num;
    }

    /// <summary>
    /// Any exception is reported through logError and turned into a count of 0, so callers never
    /// see it.
    /// </summary>
    private static int EnsureLinkInBaseFolder(
      string gameRoot,
      ShortcutEntry e,
      string baseFolder,
      string? subFolder,
      string gameBucket,
      Action<string>? logInfo,
      Action<string>? logError)
    {
      try
      {
        // Creation makes the optional subfolder when it does not exist; removal passes false so
        // that it never creates folders.
        string? shortcutDirectory = ShortcutFileOperations.ResolveShortcutDirectory(baseFolder, subFolder, true);
        if (shortcutDirectory == null)
          return 0;
        if (e.Kind == ShortcutKind.Web)
          return ShortcutFileOperations.EnsureUrlShortcut(shortcutDirectory, e, gameBucket, logInfo);
        return ShortcutFileOperations.EnsureLnkShortcut(gameRoot, shortcutDirectory, e, gameBucket, logInfo);
      }
      catch (Exception ex)
      {
        Action<string>? action = logError;
        if (action != null)
        {
          DefaultInterpolatedStringHandler interpolatedStringHandler = new DefaultInterpolatedStringHandler(24, 3);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString110());
          interpolatedStringHandler.AppendFormatted(e.Section);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString111());
          interpolatedStringHandler.AppendFormatted(gameBucket);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString26());
          interpolatedStringHandler.AppendFormatted(ex.Message);
          string stringAndClear = interpolatedStringHandler.ToStringAndClear();
          action(stringAndClear);
        }
        return 0;
      }
    }

    private static int EnsureLnkShortcut(
      string gameRoot,
      string dir,
      ShortcutEntry e,
      string gameBucket,
      Action<string>? logInfo)
    {
      string linkFullPath = Path.Combine(dir, e.SanitizedLinkFileNameStem + StringPool.GetString112());
      string? path = string.IsNullOrEmpty(e.ResolvedIconFullPath) ? e.ResolvedExeFullPath : e.ResolvedIconFullPath;
      // An icon location without a comma gets an index suffix appended; one that already holds a
      // comma is taken to carry its own index.
      string str = path!.Contains(',', StringComparison.Ordinal) ? path : path + StringPool.GetString113();
      // The working folder is the exe's folder, or the game root when that folder cannot be
      // derived.
      string? directoryName = Path.GetDirectoryName(e.ResolvedExeFullPath);
      if (string.IsNullOrEmpty(directoryName))
        directoryName = gameRoot;
      string str1 = e.Args ?? StringPool.GetString28();
      ShortcutFileOperations.CreateShellLinkWithIcon(linkFullPath, e.ResolvedExeFullPath!, str1, str, directoryName);
      if (logInfo != null)
        logInfo(StringPool.GetString114() + gameBucket + StringPool.GetString33() + linkFullPath);
      return 1;
    }

    private static int EnsureUrlShortcut(
      string dir,
      ShortcutEntry e,
      string gameBucket,
      Action<string>? logInfo)
    {
      string path = Path.Combine(dir, e.SanitizedLinkFileNameStem + StringPool.GetString115());
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.AppendLine(StringPool.GetString116());
      StringBuilder stringBuilder1 = stringBuilder;
      StringBuilder stringBuilder2 = stringBuilder1;
      StringBuilder.AppendInterpolatedStringHandler interpolatedStringHandler = new StringBuilder.AppendInterpolatedStringHandler(4, 1, stringBuilder1);
      interpolatedStringHandler.AppendLiteral(StringPool.GetString117());
      interpolatedStringHandler.AppendFormatted(e.Url);
      stringBuilder2.AppendLine(ref interpolatedStringHandler);
      if (!string.IsNullOrEmpty(e.ResolvedIconFullPath))
      {
        stringBuilder1 = stringBuilder;
        StringBuilder stringBuilder3 = stringBuilder1;
        interpolatedStringHandler = new StringBuilder.AppendInterpolatedStringHandler(9, 1, stringBuilder1);
        interpolatedStringHandler.AppendLiteral(StringPool.GetString118());
        interpolatedStringHandler.AppendFormatted(e.ResolvedIconFullPath);
        stringBuilder3.AppendLine(ref interpolatedStringHandler);
        stringBuilder.AppendLine(StringPool.GetString119());
      }
      // Written as UTF-8 without a byte order mark and overwritten on every call, so creating a
      // link again replaces the file.
      File.WriteAllText(path, stringBuilder.ToString(), new UTF8Encoding(false));
      if (logInfo != null)
        logInfo(StringPool.GetString120() + gameBucket + StringPool.GetString33() + path);
      return 1;
    }

    /// <summary>
    /// Deletes only a file that matches this entry; files left unchanged count 0.
    /// </summary>
    private static int RemoveLinkInBaseFolderIfManaged(
      string gameRoot,
      ShortcutEntry e,
      string baseFolder,
      string? subFolder,
      string gameBucket,
      Action<string>? logInfo,
      Action<string>? logError)
    {
      try
      {
        string? shortcutDirectory = ShortcutFileOperations.ResolveShortcutDirectory(baseFolder, subFolder, false);
        if (shortcutDirectory == null)
          return 0;
        if (e.Kind == ShortcutKind.Web)
          return ShortcutFileOperations.RemoveUrlShortcutIfManaged(baseFolder, shortcutDirectory, e, gameBucket, logInfo);
        return ShortcutFileOperations.RemoveLnkIfManaged(gameRoot, baseFolder, shortcutDirectory, e, gameBucket, logInfo);
      }
      catch (Exception ex)
      {
        Action<string>? action = logError;
        if (action != null)
        {
          DefaultInterpolatedStringHandler interpolatedStringHandler = new DefaultInterpolatedStringHandler(24, 3);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString121());
          interpolatedStringHandler.AppendFormatted(e.Section);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString111());
          interpolatedStringHandler.AppendFormatted(gameBucket);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString26());
          interpolatedStringHandler.AppendFormatted(ex.Message);
          string stringAndClear = interpolatedStringHandler.ToStringAndClear();
          action(stringAndClear);
        }
        return 0;
      }
    }

    private static int RemoveLnkIfManaged(
      string gameRoot,
      string baseFolder,
      string dir,
      ShortcutEntry e,
      string gameBucket,
      Action<string>? logInfo)
    {
      string path = Path.Combine(dir, e.SanitizedLinkFileNameStem + StringPool.GetString112());
      if (!File.Exists(path))
        return 0;
      string? stringAssignment = ShortcutFileOperations.GetShellLinkStringAssignment(path);
      // A link whose target cannot be read, or whose target lies outside the game root, is treated
      // as belonging to someone else and kept.
      if (string.IsNullOrWhiteSpace(stringAssignment) || !ShortcutFileOperations.IsPathUnderGameRoot(gameRoot, stringAssignment))
        return 0;
      File.Delete(path);
      if (logInfo != null)
        logInfo(StringPool.GetString122() + gameBucket + StringPool.GetString33() + path);
      // The file is deleted first so that the subfolder can then be found empty and removed.
      ShortcutFileOperations.TryRemoveEmptyDirectory(dir, baseFolder);
      return 1;
    }

    private static int RemoveUrlShortcutIfManaged(
      string baseFolder,
      string dir,
      ShortcutEntry e,
      string gameBucket,
      Action<string>? logInfo)
    {
      string path = Path.Combine(dir, e.SanitizedLinkFileNameStem + StringPool.GetString115());
      if (!File.Exists(path))
        return 0;
      string str = ShortcutFileOperations.NormalizeUrl(ShortcutFileOperations.ReadUrlFromUrlFile(path));
      string strB = ShortcutFileOperations.NormalizeUrl(e.Url);
      // A file with the same name but a different address is left in place and only logged.
      if (!str.Equals(strB, StringComparison.OrdinalIgnoreCase))
      {
        Action<string>? action = logInfo;
        if (action != null)
        {
          DefaultInterpolatedStringHandler interpolatedStringHandler = new DefaultInterpolatedStringHandler(31, 2);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString123());
          interpolatedStringHandler.AppendFormatted(e.Section);
          interpolatedStringHandler.AppendLiteral(StringPool.GetString124());
          interpolatedStringHandler.AppendFormatted(path);
          string stringAndClear = interpolatedStringHandler.ToStringAndClear();
          action(stringAndClear);
        }
        return 0;
      }
      File.Delete(path);
      if (logInfo != null)
        logInfo(StringPool.GetString125() + gameBucket + StringPool.GetString33() + path);
      ShortcutFileOperations.TryRemoveEmptyDirectory(dir, baseFolder);
      return 1;
    }

    /// <summary>
    /// Returns null for a blank base folder, or when the folder is missing and creation is off; a
    /// blank subfolder means the base folder itself.
    /// </summary>
    public static string? ResolveShortcutDirectory(string baseFolder, string? subFolder, bool createIfMissing = true)
    {
      if (string.IsNullOrWhiteSpace(baseFolder))
        return null;
      string path2 = string.IsNullOrWhiteSpace(subFolder) ? baseFolder : Path.Combine(baseFolder, subFolder.Trim());
      if (!createIfMissing && !Directory.Exists(path2))
        return null;
      if (createIfMissing && !Directory.Exists(path2))
        Directory.CreateDirectory(path2);
      return path2;
    }

    /// <summary>
    /// Matches the root itself or anything below it, accepting either separator, so "C:\\GameX"
    /// does not count as under "C:\\Game".
    /// </summary>
    public static bool IsPathUnderGameRoot(string downloadRoot, string candidatePath)
    {
      try
      {
        // Trailing separators are trimmed first so that the root compares the same with or without
        // them.
        string fullPath1 = Path.GetFullPath(downloadRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        string fullPath2 = Path.GetFullPath(candidatePath);
        if (fullPath2.Equals(fullPath1, StringComparison.OrdinalIgnoreCase) || fullPath2.StartsWith(fullPath1 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
          return true;
        return fullPath2.StartsWith(fullPath1 + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        // Paths that cannot be resolved count as outside the root, so removal keeps the link.
        return false;
      }
    }

    /// <summary>
    /// Removes only an empty subfolder and never the base folder itself; every error is ignored.
    /// </summary>
    public static void TryRemoveEmptyDirectory(string dir, string baseFolder)
    {
      try
      {
        string fullPath1 = Path.GetFullPath(baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (Path.GetFullPath(dir).Equals(fullPath1, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(dir))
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
    /// Drives the shell link object by late binding: it creates the object for the path, sets the
    /// target, arguments, working folder and icon, and saves it. Setting the properties before the
    /// final call matters because nothing is written until then.
    /// </summary>
    private static void CreateShellLinkWithIcon(
      string linkFullPath,
      string targetPath,
      string args,
      string iconWithIndex,
      string workingDir)
    {
      Type? typeFromProgId = Type.GetTypeFromProgID(StringPool.GetString126());
      // Throws when the COM class is not registered; the caller catches this and logs it.
      if (typeFromProgId == null)
        throw new InvalidOperationException(StringPool.GetString127());
      object? instance = Activator.CreateInstance(typeFromProgId);
      object obj = typeFromProgId.InvokeMember(StringPool.GetString128(), BindingFlags.InvokeMethod, null, instance, new object[1]
      {
        linkFullPath
      })!;
      obj.GetType().InvokeMember(StringPool.GetString129(), BindingFlags.SetProperty, null, obj, new object[1]
      {
        targetPath
      });
      obj.GetType().InvokeMember(StringPool.GetString130(), BindingFlags.SetProperty, null, obj, new object[1]
      {
        args
      });
      obj.GetType().InvokeMember(StringPool.GetString131(), BindingFlags.SetProperty, null, obj, new object[1]
      {
        workingDir
      });
      obj.GetType().InvokeMember(StringPool.GetString132(), BindingFlags.SetProperty, null, obj, new object[1]
      {
        iconWithIndex
      });
      obj.GetType().InvokeMember(StringPool.GetString133(), BindingFlags.InvokeMethod, null, obj, new object[0]);
    }

    /// <summary>
    /// Returns the stored link target, or null when the link cannot be read or COM is not
    /// available.
    /// </summary>
    private static string? GetShellLinkStringAssignment(string path)
    {
      try
      {
        Type? typeFromProgId = Type.GetTypeFromProgID(StringPool.GetString126());
        if (typeFromProgId == null)
          return null;
        object? instance = Activator.CreateInstance(typeFromProgId);
        object obj = typeFromProgId.InvokeMember(StringPool.GetString128(), BindingFlags.InvokeMethod, null, instance, new object[1]
        {
          path
        })!;
        return obj.GetType().InvokeMember(StringPool.GetString129(), BindingFlags.GetProperty, null, obj, null) as string;
      }
      catch
      {
        return null;
      }
    }

    private static string? ReadUrlFromUrlFile(string path)
    {
      try
      {
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
          string str = line.Trim();
          if (str.StartsWith(StringPool.GetString117(), StringComparison.OrdinalIgnoreCase))
            return str.Substring(4).Trim();
        }
      }
      catch
      {
      }
      // Also reached on read errors and when no line holds the key; a null address then normalizes
      // to the empty value.
      return null;
    }

    private static string NormalizeUrl(string? url)
    {
      return string.IsNullOrWhiteSpace(url) ? StringPool.GetString28() : url.Trim().TrimEnd('/');
    }
  }
}
