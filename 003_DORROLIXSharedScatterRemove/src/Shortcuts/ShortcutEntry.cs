/*
 * Holds the settings for one shortcut as init-only properties. They cover where the shortcut goes
 * (desktop and/or start menu, each with its own subfolder), what it opens (a resolved executable
 * with arguments, or a URL when Kind is Web), its icon and its file-name stem. Only the Errors and
 * Warnings lists stay mutable after construction.
 */
#nullable enable
using System.Collections.Generic;
using Strings;
namespace DORROLIX.Shared.ScatterRemove.Shortcuts
{
  public sealed class ShortcutEntry
  {
    public ShortcutKind Kind { get; init; }

    public string Section { get; init; } = StringPool.GetString28();

    public string Name { get; init; } = StringPool.GetString28();

    public string ExeRelative { get; init; } = StringPool.GetString28();

    public string IconRelative { get; init; } = StringPool.GetString28();

    public string Args { get; init; } = StringPool.GetString28();

    public string Url { get; init; } = StringPool.GetString28();

    /// <summary>
    /// File name without extension; the file operations append a link or URL-file extension chosen
    /// by Kind.
    /// </summary>
    public string SanitizedLinkFileNameStem { get; init; } = StringPool.GetString28();

    /// <summary>
    /// Desktop placement is on unless turned off, while start-menu placement must be turned on
    /// explicitly.
    /// </summary>
    public bool CreateOnDesktop { get; init; } = true;

    public bool CreateOnStartMenu { get; init; }

    public string DesktopFolder { get; init; } = StringPool.GetString28();

    public string StartMenuFolder { get; init; } = StringPool.GetString28();

    /// <summary>
    /// Non-Web shortcuts use this as the link target, and its directory becomes the working
    /// directory.
    /// </summary>
    public string? ResolvedExeFullPath { get; init; }

    public string? ResolvedIconFullPath { get; init; }

    public bool IconFallbackToExe { get; init; }

    public bool IsValid { get; init; }

    public List<string> Errors { get; } = new List<string>();

    public List<string> Warnings { get; } = new List<string>();
  }
}
