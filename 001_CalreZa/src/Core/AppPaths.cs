/*
 * Config and log file paths under the application base directory, computed once when the class is
 * first used.
 */
using System;
using Localization;

namespace Core;

internal static class AppPaths
{
	public static readonly string ConfigPath = AppContext.BaseDirectory + StringTable.LocalizedText325();

	public static readonly string LogPath = AppContext.BaseDirectory + StringTable.LocalizedText326();
}
