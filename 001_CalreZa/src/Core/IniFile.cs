/*
 * Thin wrapper over the Win32 profile-string functions, bound to the one INI file path given at
 * construction.
 */
using System.Runtime.InteropServices;
using System.Text;
using Localization;

namespace Core;

internal sealed class IniFile
{
	private string filePath;

	[DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
	private static extern long WritePrivateProfileString(string? section, string? key, string? value, string fileName);

	[DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
	private static extern int GetPrivateProfileString(string? section, string? key, string? defaultValue, StringBuilder returnedValue, int size, string fileName);

	public IniFile(string path)
	{
		filePath = path;
	}

	public void WriteValue(string section, string? key, string? value, string encoding = "utf-32")
	{
		WritePrivateProfileString(section, key, value, filePath);
	}

	public string ReadValue(string section, string key, string encoding = "utf-32", int bufferSize = 1024)
	{
		// Values longer than bufferSize - 1 characters are cut off.
		StringBuilder stringBuilder = new StringBuilder(bufferSize);
		// When the section or key is missing, the LocalizedText18 text is returned as the default.
		GetPrivateProfileString(section, key, StringTable.LocalizedText18(), stringBuilder, bufferSize, filePath);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Takes the key before the section, the reverse of WriteValue. A null value makes
	/// WritePrivateProfileString remove the key.
	/// </summary>
	public void DeleteKey(string key, string section)
	{
		WriteValue(section, key, null, StringTable.LocalizedText324());
	}

	public void DeleteSection(string section)
	{
		// A null key makes WritePrivateProfileString remove the whole section along with all its
		// keys.
		WriteValue(section, null, null, StringTable.LocalizedText324());
	}
}
