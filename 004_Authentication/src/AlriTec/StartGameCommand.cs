/*
 * Reports the game's install state, then either hands off to the downloader or launches the game
 * according to the launch mode in the game config. The reported state is one of three values:
 * installed, not installed, or not installed on Windows older than 10. With a missing install,
 * command name j() and Windows 10 or later, it starts the downloader and returns unless the start
 * throws. Otherwise the mode selects a handler from a static table: Value0 starts the executable
 * directly, and the others fetch a one-time password and pass it in formatted arguments. TryGetOtp
 * has two flows: a JSON POST with a launch ticket, or a GET built from eight required arguments.
 */
using Authentication;
using DORROLIX.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;

namespace AlriTec
{
	public sealed class StartGameCommand : Command
	{
		/// <summary>
		/// Handlers take the base type and cast back to StartGameCommand to reach private members.
		/// </summary>
		private delegate bool CommandHandler(Command command);

		private UserNotifier _notifier;

		private IniSectionReader _gameConfig;

		private StartGameCommand(IDictionary<string, string> cmdArgs) : base(cmdArgs)
		{
			// The same serverType rule is recomputed in TryGetOtp and Execute.
			int serverType = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
			this._notifier = ServerConfig.LoadMessages(this._cmdArgs[Localization.StringTable.ad()], serverType);
			this._gameConfig = ServerConfig.LoadGameInfo(this._cmdArgs[Localization.StringTable.BS()], this._cmdArgs[Localization.StringTable.Bs()], serverType);
		}

		private bool TryLocateInstall(out string installPath)
		{
			return InstallLocator.TryLocateInstall(this._gameConfig, this._cmdArgs[Localization.StringTable.BS()], out installPath);
		}

		private bool IsInstalled()
		{
			return this.TryLocateInstall(out _);
		}

		/// <summary>
		/// On success result holds the decrypted password; on failure it holds a message for the
		/// user instead.
		/// </summary>
		private bool TryGetOtp(out string result)
		{
			int serverType = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
			string launchTicket;
			string argValue;
			string response;
			string otpResponse;
			// A non-empty launch ticket selects the JSON flow; otherwise control falls through to
			// the eight-argument flow.
			if (this._cmdArgs.TryGetValue(Localization.StringTable.BZ(), out launchTicket) && !string.IsNullOrEmpty(launchTicket))
			{
				if (!this._cmdArgs.TryGetValue(Localization.StringTable.aD(), out argValue) || string.IsNullOrEmpty(argValue))
				{
					AppLogger.Write(Localization.StringTable.Bz());
					result = Localization.StringTable.Bx();
					return false;
				}
				// Initialization must happen before the version, hash and platform are read into
				// the request.
				AppInfo.EnsureInitialized();
				string otpUrl = ServerConfig.BuildOtpUrlFromLaunchTicket(argValue, launchTicket, serverType);
				Dictionary<string, string> requestFields = new Dictionary<string, string>
				{
					{Localization.StringTable.aD(), argValue},
					{Localization.StringTable.BZ(), launchTicket},
					{Localization.StringTable.bA(), AppInfo.GetVersion()},
					{Localization.StringTable.ba(), AppInfo.GetHash()},
					{Localization.StringTable.bB(), AppInfo.GetPlatform()}
				};
				string requestJson = JsonSerializer.Serialize(requestFields);
				// Only the request length is logged, so the token and ticket stay out of the log.
				AppLogger.Write($"{Localization.StringTable.bb()}{requestJson.Length}");
				response = HttpHelper.PostString(otpUrl, requestJson);
				if (string.IsNullOrEmpty(response))
				{
					result = Localization.StringTable.Bx();
					return false;
				}
				try
				{
					using (JsonDocument jsonDocument = JsonDocument.Parse(response))
					{
						JsonElement rootElement = jsonDocument.RootElement;
						// A missing or non-integer code counts as 0, which fails the check below.
						int resultCode = (rootElement.TryGetProperty(Localization.StringTable.bC(), out JsonElement codeElement) && codeElement.TryGetInt32(out int code)) ? code : 0;
						string encryptedOtp = rootElement.TryGetProperty(Localization.StringTable.bc(), out JsonElement otpElement) ? otpElement.GetString() : null;
						string message = rootElement.TryGetProperty(Localization.StringTable.bD(), out JsonElement messageElement) ? messageElement.GetString() : null;
						// Success needs code 1 and at least 9 characters: an 8-character DES key
						// plus cipher text. For example, "ABCDEFGH0011…" splits into key
						// "ABCDEFGH" and cipher "0011…".
						if (resultCode != 1 || string.IsNullOrEmpty(encryptedOtp) || encryptedOtp.Length < 9)
						{
							result = (string.IsNullOrEmpty(message) ? Localization.StringTable.Bx() : message);
							return false;
						}
						string desKey = encryptedOtp.Substring(0, 8);
						string cipherHex = encryptedOtp.Substring(8);
						result = PayloadCodec.DecryptDes(desKey, cipherHex);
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
			// Every key must be present and non-empty; all missing names are logged together
			// before failing.
			string[] requiredKeys = new string[]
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
			List<string> missingKeys = new System.Collections.Generic.List<string>();
			Dictionary<string, string> otpArgs = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (string argName in requiredKeys)
			{
				if (!this._cmdArgs.TryGetValue(argName, out argValue) || string.IsNullOrEmpty(argValue))
				{
					missingKeys.Add(argName);
				}
				else
				{
					otpArgs[argName] = argValue;
				}
			}
			if (missingKeys.Count > 0)
			{
				AppLogger.Write(Localization.StringTable.bg() + string.Join(Localization.StringTable.bH(), missingKeys));
				result = Localization.StringTable.Bx();
				return false;
			}
			otpResponse = HttpHelper.DownloadString(ServerConfig.BuildOtpUrl(otpArgs[Localization.StringTable.aD()], otpArgs[Localization.StringTable.bE()], otpArgs[Localization.StringTable.be()], otpArgs[Localization.StringTable.bF()], otpArgs[Localization.StringTable.BS()], otpArgs[Localization.StringTable.Bs()], otpArgs[Localization.StringTable.bf()], otpArgs[Localization.StringTable.bG()], serverType));
			// The response has the form status;payload, and anything after a second ';' is
			// ignored.
			string[] responseParts = otpResponse.Split(new char[]
			{
				';'
			}, StringSplitOptions.None);
			if (responseParts.Length < 2)
			{
				result = Localization.StringTable.Bx();
				return false;
			}
			string otpPayload = responseParts[1];
			if (Localization.StringTable.ae() != responseParts[0])
			{
				// On a non-matching status the first 8 payload characters are dropped when longer,
				// so "X;12345678Denied" yields the message "Denied".
				result = ((otpPayload.Length > 8) ? otpPayload.Remove(0, 8) : otpPayload);
				return false;
			}
			// This path runs outside any try block and needs at least 8 payload characters for the
			// key.
			string key = otpPayload.Substring(0, 8);
			otpPayload = otpPayload.Remove(0, 8);
			result = PayloadCodec.DecryptDes(key, otpPayload);
			return true;
		}

		public override void Execute()
		{
			bool isInstalled = this.IsInstalled();
			string installResult = isInstalled ? Localization.StringTable.ae() : Localization.StringTable.bh();
			if (!isInstalled && AlriTec.Utils.Utils.IsOlderThanWindows10())
			{
				installResult = Localization.StringTable.bI();
			}
			int serverType = (this._cmdArgs[Localization.StringTable.ad()].ToUpper() == Localization.StringTable.aE()) ? 0 : 1;
			// The report is always sent, and the indexer throws if the token argument is missing.
			HttpHelper.DownloadString(ServerConfig.ReportInstalledUrl(this._cmdArgs[Localization.StringTable.aD()], installResult, serverType));

			// If starting the downloader throws, the error is shown and logged and execution
			// continues into the launch path.
			if (!isInstalled && this._cmdArgs[Localization.StringTable.c()] == Localization.StringTable.j() && !AlriTec.Utils.Utils.IsOlderThanWindows10())
			{
				string downloaderPath = System.AppContext.BaseDirectory + Localization.StringTable.Bq();
				try
				{
					System.Diagnostics.Process.Start(downloaderPath, this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
					return;
				}
				catch (System.Exception ex)
				{
					System.Windows.Forms.MessageBox.Show(Localization.StringTable.Bu(), Localization.StringTable.BV());
					AppLogger.Write(Localization.StringTable.Bv() + downloaderPath + Localization.StringTable.z() + this._cmdArgs[Localization.StringTable.ad()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.BS()] + Localization.StringTable.BU() + this._cmdArgs[Localization.StringTable.Bs()]);
					AppLogger.Write(Localization.StringTable.BW() + ex.Message);
				}
			}

			this._notifier.Notify(Localization.StringTable.bi());

			Mode mode;
			// The mode is read again inside LaunchWithOtp to pick the argument template.
			if (!ResultParser.TryGetLaunchMode(this._gameConfig, out mode))
			{
				AppLogger.Write(Localization.StringTable.bJ());
				this._notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return;
			}
			// Modes absent from the table do nothing, and the handler's bool result is ignored.
			if (StartGameCommand._launchHandlers.TryGetValue(mode, out CommandHandler handler))
			{
				handler(this);
			}
		}

		/// <summary>
		/// Starts the located executable without arguments.
		/// </summary>
		private static bool LaunchInstalled(Command command)
		{
			string installPath;
			return ((StartGameCommand)command).TryLocateInstall(out installPath) && ProcessLauncher.TryStartProcess(installPath);
		}

		/// <summary>
		/// The OTP is fetched before the install is located, so a server request happens even when
		/// the executable cannot be found. The bf() argument and the OTP fill the mode's template.
		/// </summary>
		private static bool LaunchWithOtp(Command command)
		{
			StartGameCommand startGameCommand = (StartGameCommand)command;
			string otpResult;
			if (!startGameCommand.TryGetOtp(out otpResult))
			{
				startGameCommand._notifier.ShowMessage(Localization.StringTable.BX(), otpResult);
				return false;
			}
			string installPath;
			if (!startGameCommand.TryLocateInstall(out installPath))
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
			string args = ResultParser.FormatTemplate(startGameCommand._gameConfig, mode, startGameCommand._cmdArgs[Localization.StringTable.bf()], otpResult);
			return ProcessLauncher.TryStartProcessWithArgs(installPath, args);
		}

		/// <summary>
		/// Value0 maps to a plain start and three other modes share the OTP path.
		/// </summary>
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
