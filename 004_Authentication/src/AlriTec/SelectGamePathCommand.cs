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
            int num = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
            this._notifier = ServerConfig.LoadMessages(this._cmdArgs[Localization.StringTable.ad()], num);
            this._gameConfig = ServerConfig.LoadGameInfo(this._cmdArgs[Localization.StringTable.BS()], this._cmdArgs[Localization.StringTable.Bs()], num);
        }

		private bool SelectGamePath(string gameKey)
		{
			string text = this._gameConfig.ReadValue(Localization.StringTable.aq());
			if (text.Contains(Localization.StringTable.aR()))
			{
				this._notifier.ShowError(Localization.StringTable.BT());
				return false;
			}
			int num = text.IndexOf(Localization.StringTable.aX()) + 4;
			text = text.Remove(num, text.Length - num);
			string text2 = Localization.StringTable.B();
			using (OpenFileDialog openFileDialog = new OpenFileDialog())
			{
				openFileDialog.Title = this._notifier.ReadValue(Localization.StringTable.Bt());
				openFileDialog.CheckFileExists = true;
				openFileDialog.FilterIndex = 1;
				openFileDialog.Filter = text + Localization.StringTable.BU() + text;
				openFileDialog.DefaultExt = Localization.StringTable.aq();
				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					text2 = openFileDialog.FileName;
				}
			}
			if (string.IsNullOrEmpty(text2))
			{
				return false;
			}
			string text3 = this._gameConfig.ReadValue(Localization.StringTable.ar()).Replace(Localization.StringTable.aS(), Localization.StringTable.B()).Replace(Localization.StringTable.@as(), Localization.StringTable.B());
			string text4 = this._gameConfig.ReadValue(Localization.StringTable.aU());
			try
			{
				using RegistryKey registryKey_ = Registry.CurrentUser.OpenSubKey(text3, writable: true);
				registryKey_.SetValue(text4, text2);
			}
			catch (Exception)
			{
                try
                {
			        using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(text3);
			        registryKey.SetValue(text4, text2);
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
			if (this._cmdArgs[Localization.StringTable.c()] == Localization.StringTable.I())
			{
				string text = System.AppContext.BaseDirectory + Localization.StringTable.Bq();
				try
				{
					Process.Start(text, this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
				}
				catch (Exception ex)
				{
					MessageBox.Show(Localization.StringTable.Bu(), Localization.StringTable.BV());
					AppLogger.Write(Localization.StringTable.Bv() + text + Localization.StringTable.z() + this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
					AppLogger.Write(Localization.StringTable.BW() + ex.Message);
				}
				return;
			}
			if (string.IsNullOrWhiteSpace(this._gameConfig.ReadValue(Localization.StringTable.aq())))
			{
				AppLogger.Write(Localization.StringTable.Bw());
				this._notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return;
			}
			string gameKey = this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.p() + this._cmdArgs[Localization.StringTable.Bs()];
			if (this.SelectGamePath(gameKey))
			{
				this._notifier.ShowError(Localization.StringTable.BY());
				return;
			}
			this._notifier.ShowError(Localization.StringTable.By());
		}

		private UserNotifier _notifier;

		private IniSectionReader _gameConfig;
	}
}
