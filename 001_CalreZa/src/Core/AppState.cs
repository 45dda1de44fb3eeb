/*
 * Process-wide static state shared across the app. It holds the loaded catalog and product
 * entries, window and INI settings, API addresses, file paths and the busy flag.
 */
using CalreZa.Models;
using DORROLIX.Shared;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using App;
using Localization;

namespace Core;

internal static class AppState
{
	public static ProductList? ProductCatalog;

	private static string? currentProductId;

	/// <summary>
	/// WindowSettings and IniConfig have no initializer and stay null until some caller assigns
	/// them.
	/// </summary>
	public static FormBaseSetting WindowSettings;

	public static IniSection IniConfig;

	public static string? CurrentProductId
	{
		get
		{
			return currentProductId;
		}
		set
		{
			currentProductId = value;
		}
	}

	public static void ResetSession()
	{
		// Releases the single-instance hold first, then clears the busy flag and the selected
		// product, so the next session starts with no product chosen.
		SingleInstance.Release();
		IsBusy = false;
		CurrentProductId = null;
	}

	public static string ApiBaseUrl = StringTable.LocalizedText317();

	public static string ApiVersionPath = StringTable.LocalizedText318();

	public static readonly string ConfigFilePath = AppPaths.ConfigPath;

	public static readonly string StateFilePath = AppPaths.LogPath;

	public static List<ProductData>? ProductEntries = new List<ProductData>();

	public static AppConfig Config = new AppConfig();

	public static bool IsBusy = false;

	public static string? WebStartProductId = StringTable.LocalizedText18();

	public static string StartupArguments = StringTable.LocalizedText18();
}
