/*
 * Reads keys from one INI section whose name is the prefix and suffix joined by the
 * LocalizedText322 text. Missing keys give the IniFile default.
 */
using Localization;

namespace Core;

internal class IniSection
{
	private IniFile iniFile;

	private string sectionName = string.Empty;

	public IniSection(string filePath, string sectionPrefix, string sectionSuffix)
	{
		iniFile = new IniFile(filePath);
		sectionName = sectionPrefix + StringTable.LocalizedText322() + sectionSuffix;
	}

	public string ReadValue(string key)
	{
		if (iniFile == null)
		{
			return string.Empty;
		}
		return iniFile.ReadValue(sectionName, key, StringTable.LocalizedText324());
	}
}
