/*
 * Lets the user pick the game executable and stores its path under the current user's registry
 * key. For one command name it hands off to the downloader instead. The constructor loads the
 * message section for the environment and the game section for the service code and region.
 * serverType is 0 when the upper-cased environment equals a fixed value and 1 otherwise.
 */
using Authentication;
using DORROLIX.Shared.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace AlriTec
{
    ///<summary>
    ///設定遊戲目錄
    ///</summary>
    public sealed class SelectGamePathCommand : Command
    {
		public object AppContext
		{
			get;
			private set;
		}

		private SelectGamePathCommand(System.Collections.Generic.IDictionary<string, string> cmdArgs) : base(cmdArgs)
        {
            // The indexers throw KeyNotFoundException if the environment, service code or region
            // argument is missing.
            int serverType = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
            this._notifier = ServerConfig.LoadMessages(this._cmdArgs[Localization.StringTable.ad()], serverType);
            this._gameConfig = ServerConfig.LoadGameInfo(this._cmdArgs[Localization.StringTable.BS()], this._cmdArgs[Localization.StringTable.Bs()], serverType);
        }

		/// <summary>
		/// Trims the configured file name and shows it as the dialog filter. It then writes the
		/// chosen path to the registry value named in the game config and reports success as a
		/// bool.
		/// </summary>
		private bool SelectGamePath(string gameKey)
		{
			string gameFileName = this._gameConfig.ReadValue(Localization.StringTable.aq());
			if (gameFileName.Contains(Localization.StringTable.aR()))
			{
				this._notifier.ShowError(Localization.StringTable.BT());
				return false;
			}
			// If the marker is absent, IndexOf gives -1, so nameEnd is 3 and only the first three
			// characters are kept.
			int nameEnd = gameFileName.IndexOf(Localization.StringTable.aX()) + 4;
			gameFileName = gameFileName.Remove(nameEnd, gameFileName.Length - nameEnd);
			string selectedPath = Localization.StringTable.B();
			using (OpenFileDialog openFileDialog = new OpenFileDialog())
			{
				openFileDialog.Title = this._notifier.ReadValue(Localization.StringTable.Bt());
				openFileDialog.CheckFileExists = true;
				openFileDialog.FilterIndex = 1;
				openFileDialog.Filter = gameFileName + Localization.StringTable.BU() + gameFileName;
				openFileDialog.DefaultExt = Localization.StringTable.aq();
				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					selectedPath = openFileDialog.FileName;
				}
			}
			// A cancelled dialog leaves selectedPath at its initial value.
			if (string.IsNullOrEmpty(selectedPath))
			{
				return false;
			}
			string registryKeyPath = this._gameConfig.ReadValue(Localization.StringTable.ar()).Replace(Localization.StringTable.aS(), Localization.StringTable.B()).Replace(Localization.StringTable.@as(), Localization.StringTable.B());
			string valueName = this._gameConfig.ReadValue(Localization.StringTable.aU());
			// OpenSubKey returns null when the key does not exist, so SetValue throws and the
			// catch creates the key instead.
			try
			{
				using RegistryKey existingKey = Registry.CurrentUser.OpenSubKey(registryKeyPath, writable: true);
				existingKey.SetValue(valueName, selectedPath);
			}
			catch (Exception)
			{
                try
                {
			        using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(registryKeyPath);
			        registryKey.SetValue(valueName, selectedPath);
		        }
		        catch (Exception)
		        {
			        return false;
                }
			}
			return true;
		}

		public override void Execute()
		{
			// This command name skips path selection and only starts the downloader with
			// environment, service code and region joined by a fixed separator.
			if (this._cmdArgs[Localization.StringTable.c()] == Localization.StringTable.I())
			{
				// Fully qualified because this class's AppContext property hides
				// System.AppContext.
				string downloaderPath = System.AppContext.BaseDirectory + Localization.StringTable.Bq();
				try
				{
					Process.Start(downloaderPath, this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
				}
				catch (Exception ex)
				{
					MessageBox.Show(Localization.StringTable.Bu(), Localization.StringTable.BV());
					AppLogger.Write(Localization.StringTable.Bv() + downloaderPath + Localization.StringTable.z() + this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
					AppLogger.Write(Localization.StringTable.BW() + ex.Message);
				}
				return;
			}
			// Without a configured file name there is nothing to filter on, so the generic message
			// is shown.
			if (string.IsNullOrWhiteSpace(this._gameConfig.ReadValue(Localization.StringTable.aq())))
			{
				AppLogger.Write(Localization.StringTable.Bw());
				this._notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return;
			}
			string gameKey = this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.p() + this._cmdArgs[Localization.StringTable.Bs()];
			// Both outcomes go through ShowError, differing only in the message key.
			if (this.SelectGamePath(gameKey))
			{
				this._notifier.ShowError(Localization.StringTable.BY());
				return;
			}
			this._notifier.ShowError(Localization.StringTable.By());
		}

		/// <summary>
		/// Reads user-facing texts from the environment's section.
		/// </summary>
		private UserNotifier _notifier;

		/// <summary>
		/// Reads settings from the section for the service code and region.
		/// </summary>
		private IniSectionReader _gameConfig;
	}
}
