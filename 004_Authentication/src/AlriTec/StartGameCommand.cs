using Authentication;
using DORROLIX.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;

namespace AlriTec
{
	public sealed class StartGameCommand : Command
	{
		private delegate bool CommandHandler(Command command);

		private UserNotifier _notifier;

		private IniSectionReader _gameConfig;

		private StartGameCommand(IDictionary<string, string> cmdArgs) : base(cmdArgs)
		{
			int num = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
			this._notifier = ServerConfig.LoadMessages(this._cmdArgs[Localization.StringTable.ad()], num);
			this._gameConfig = ServerConfig.LoadGameInfo(this._cmdArgs[Localization.StringTable.BS()], this._cmdArgs[Localization.StringTable.Bs()], num);
		}

		private bool TryLocateInstall(out string installPath)
		{
			return InstallLocator.TryLocateInstall(this._gameConfig, this._cmdArgs[Localization.StringTable.BS()], out installPath);
		}

		private bool IsInstalled()
		{
			string text;
			return this.TryLocateInstall(out text);
		}

		private bool TryGetOtp(out string result)
		{
			int num = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
			string launchTicket;
			string argValue;
			string text;
			string text2;
			if (this._cmdArgs.TryGetValue(Localization.StringTable.BZ(), out launchTicket) && !string.IsNullOrEmpty(launchTicket))
			{
				if (!this._cmdArgs.TryGetValue(Localization.StringTable.aD(), out argValue) || string.IsNullOrEmpty(argValue))
				{
					AppLogger.Write(Localization.StringTable.Bz());
					result = Localization.StringTable.Bx();
					return false;
				}
				AppInfo.EnsureInitialized();
				string text3 = ServerConfig.BuildOtpUrlFromLaunchTicket(argValue, launchTicket, num);
				Dictionary<string, string> value = new Dictionary<string, string>
				{
					{Localization.StringTable.aD(), argValue},
					{Localization.StringTable.BZ(), launchTicket},
					{Localization.StringTable.bA(), AppInfo.GetVersion()},
					{Localization.StringTable.ba(), AppInfo.GetHash()},
					{Localization.StringTable.bB(), AppInfo.GetPlatform()}
				};
				string text4 = JsonSerializer.Serialize(value);
				DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(23, 1);
				handler.AppendLiteral(Localization.StringTable.bb());
				handler.AppendFormatted(text4.Length);
				AppLogger.Write(handler.ToStringAndClear());
				text = HttpHelper.PostString(text3, text4);
				if (string.IsNullOrEmpty(text))
				{
					result = Localization.StringTable.Bx();
					return false;
				}
				try
				{
					using (JsonDocument jsonDocument = JsonDocument.Parse(text, default(System.Text.Json.JsonDocumentOptions)))
					{
						JsonElement rootElement = jsonDocument.RootElement;
						int num2 = (rootElement.TryGetProperty(Localization.StringTable.bC(), out JsonElement value2) && value2.TryGetInt32(out int value3)) ? value3 : 0;
						string text5 = rootElement.TryGetProperty(Localization.StringTable.bc(), out JsonElement value4) ? value4.GetString() : null;
						string text6 = rootElement.TryGetProperty(Localization.StringTable.bD(), out JsonElement value5) ? value5.GetString() : null;
						if (num2 != 1 || string.IsNullOrEmpty(text5) || text5.Length < 9)
						{
							result = (string.IsNullOrEmpty(text6) ? Localization.StringTable.Bx() : text6);
							return false;
						}
						string text7 = text5.Substring(0, 8);
						string text8 = text5.Substring(8);
						text2 = PayloadCodec.DecryptDes(text7, text8);
						result = text2;
						return true;
					}
				}
				catch (Exception ex)
				{
					AppLogger.Write(Localization.StringTable.bd() + ex.Message);
					result = Localization.StringTable.Bx();
					return false;
				}
			}
			string[] array = new string[]
			{
				Localization.StringTable.aD(),
				Localization.StringTable.bE(),
				Localization.StringTable.be(),
				Localization.StringTable.bF(),
				Localization.StringTable.BS(),
				Localization.StringTable.Bs(),
				Localization.StringTable.bf(),
				Localization.StringTable.bG()
			};
			List<string> list = new System.Collections.Generic.List<string>();
			Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
			string[] array2 = array;
			foreach (string text9 in array2)
			{
				if (!this._cmdArgs.TryGetValue(text9, out argValue) || string.IsNullOrEmpty(argValue))
				{
					list.Add(text9);
				}
				else
				{
					dictionary[text9] = argValue;
				}
			}
			if (list.Count > 0)
			{
				AppLogger.Write(Localization.StringTable.bg() + string.Join(Localization.StringTable.bH(), list));
				result = Localization.StringTable.Bx();
				return false;
			}
			text2 = HttpHelper.DownloadString(ServerConfig.BuildOtpUrl(dictionary[Localization.StringTable.aD()], dictionary[Localization.StringTable.bE()], dictionary[Localization.StringTable.be()], dictionary[Localization.StringTable.bF()], dictionary[Localization.StringTable.BS()], dictionary[Localization.StringTable.Bs()], dictionary[Localization.StringTable.bf()], dictionary[Localization.StringTable.bG()], num));
			string[] array3 = text2.Split(new char[]
			{
				';'
			}, StringSplitOptions.None);
			if (array3.Length < 2)
			{
				result = Localization.StringTable.Bx();
				return false;
			}
			string text10 = array3[1];
			if (Localization.StringTable.ae() != array3[0])
			{
				result = ((text10.Length > 8) ? text10.Remove(0, 8) : text10);
				return false;
			}
			string key = text10.Substring(0, 8);
			text10 = text10.Remove(0, 8);
			result = PayloadCodec.DecryptDes(key, text10);
			return true;
		}

		public override void Execute()
		{
			bool flag = this.IsInstalled();
			string text = flag ? Localization.StringTable.ae() : Localization.StringTable.bh();
			if (!flag && AlriTec.Utils.Utils.IsOlderThanWindows10())
			{
				text = Localization.StringTable.bI();
			}
			int num = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
			HttpHelper.DownloadString(ServerConfig.ReportInstalledUrl(this._cmdArgs[Localization.StringTable.aD()], text, num));

			if (!flag && this._cmdArgs[Localization.StringTable.c()] == Localization.StringTable.j() && !AlriTec.Utils.Utils.IsOlderThanWindows10())
			{
				string path = System.AppContext.BaseDirectory + Localization.StringTable.Bq();
				try
				{
					System.Diagnostics.Process.Start(path, this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
					return;
				}
				catch (System.Exception ex)
				{
					System.Windows.Forms.MessageBox.Show(Localization.StringTable.Bu(), Localization.StringTable.BV());
					AppLogger.Write(Localization.StringTable.Bv() + path + Localization.StringTable.z() + this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
					AppLogger.Write(Localization.StringTable.BW() + ex.Message);
				}
			}

			this._notifier.Notify(Localization.StringTable.bi());

			Mode mode;
			if (!ResultParser.TryGetLaunchMode(this._gameConfig, out mode))
			{
				AppLogger.Write(Localization.StringTable.bJ());
				this._notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return;
			}
			if (StartGameCommand._launchHandlers.TryGetValue(mode, out CommandHandler handler))
			{
				handler(this);
			}
		}

		private static bool LaunchInstalled(Command command)
		{
			string text;
			return ((StartGameCommand)command).TryLocateInstall(out text) && ProcessLauncher.TryStartProcess(text);
		}

		private static bool LaunchWithOtp(Command command)
		{
			StartGameCommand startGameCommand = (StartGameCommand)command;
			string text = Localization.StringTable.B();
			if (!startGameCommand.TryGetOtp(out text))
			{
				startGameCommand._notifier.ShowMessage(Localization.StringTable.BX(), text);
				return false;
			}
			string text2 = Localization.StringTable.B();
			if (!startGameCommand.TryLocateInstall(out text2))
			{
				return false;
			}
			Mode mode;
			if (!ResultParser.TryGetLaunchMode(startGameCommand._gameConfig, out mode))
			{
				AppLogger.Write(Localization.StringTable.bj());
				startGameCommand._notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return false;
			}
			string args = ResultParser.FormatTemplate(startGameCommand._gameConfig, mode, startGameCommand._cmdArgs[Localization.StringTable.bf()], text);
			return ProcessLauncher.TryStartProcessWithArgs(text2, args);
		}

		private static readonly IDictionary<Mode, CommandHandler> _launchHandlers = new System.Collections.Generic.Dictionary<Mode, CommandHandler>
		{
			{
				Mode.Value0, LaunchInstalled
			}, 
			{
				Mode.Value1, LaunchWithOtp
			}, 
			{
				Mode.Value8, LaunchWithOtp
			}, 
			{
				Mode.Value9, LaunchWithOtp
			}
		};
	}
}
