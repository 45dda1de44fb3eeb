/*
 * Reads values from one section of an INI file, named by joining the section name and sub-section
 * with a fixed separator. Each read uses a fixed default and a 1024-character buffer.
 */
namespace Authentication
{
	internal sealed class IniSectionReader
	{
		public IniSectionReader(string iniPath, string sectionName, string subSection)
		{
			this._iniFile = new AlriTec.Utils.IniFile(iniPath);
			this._section = sectionName + Localization.StringTable.p() + subSection;
		}

		public string ReadValue(string key)
		{
			if (this._iniFile == null)
			{
				return string.Empty;
			}
			return this._iniFile.Read(this._section, key, Localization.StringTable.Q(), 1024);
		}

		private AlriTec.Utils.IniFile _iniFile;

		private string _section = string.Empty;
	}
}
