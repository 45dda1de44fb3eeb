/*
 * Shows message boxes whose text comes from an INI section chosen by the environment code. The
 * section is the part of the code before the first ';', replaced by a fixed name when it equals a
 * fixed value. The static constructor creates one visible tray icon shared by all instances.
 */
using System;
using System.Windows.Forms;

namespace Authentication
{
	internal sealed class UserNotifier
	{
		static UserNotifier()
		{
			UserNotifier._trayIcon = new NotifyIcon();
			UserNotifier._trayIcon.Icon = ResourceStrings.AppIcon;
			UserNotifier._trayIcon.Visible = true;
			UserNotifier._trayIcon.BalloonTipTitle = Localization.StringTable.q();
		}

		public UserNotifier(string iniPath, string envCode)
		{
			this._iniFile = new AlriTec.Utils.IniFile(iniPath);
			string[] envParts = envCode.Split(new char[]
			{
				';'
			}, StringSplitOptions.None);
			this._section = envParts[0];
			if (Localization.StringTable.R() == this._section)
			{
				this._section = Localization.StringTable.r();
			}
		}

		public string ReadValue(string key)
		{
			if (this._iniFile == null)
			{
				return string.Empty;
			}
			return this._iniFile.Read(this._section, key, Localization.StringTable.Q(), 1024);
		}

		public void ShowError(string key)
		{
			MessageBox.Show(this.ReadValue(key), Localization.StringTable.S());
		}

		public void ShowMessage(string key, string detail)
		{
			// Appends the caller's detail after the INI text, separated by a fixed string.
			MessageBox.Show(this.ReadValue(key) + Localization.StringTable.s() + detail, Localization.StringTable.S());
		}

		public void Notify(string key)
		{
		}

		private static NotifyIcon _trayIcon;

		private AlriTec.Utils.IniFile _iniFile;

		private string _section = string.Empty;
	}
}
