/*
 * Shared theme colors: the accent is RGB 255,131,0, and the background and foreground are both
 * white.
 */
using System.Windows.Media;

namespace Core;

internal static class ThemeColors
{
	public static Color AccentColor = Color.FromRgb(byte.MaxValue, 131, 0);

	public static Color BackgroundColor = Colors.White;

	public static Color ForegroundColor = Colors.White;
}
