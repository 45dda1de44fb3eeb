/*
 * Launch variant that takes its game target from the decoded launch parameter and a URL-encoded
 * login argument. Execute resolves the environment, requires a game target and nonblank login
 * data, then loads the INI sections and checks the install. It reports the install state only when
 * a launcher token is present. When the game is missing on Windows 10 or later, it starts the
 * downloader. Otherwise it logs in and dispatches by mode, and the handlers receive the user id
 * and login token. The fields are filled during Execute, and the handlers read them, so they are
 * valid only when called from Execute.
 */
using Authentication;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Update;
using DORROLIX.Shared.WebStart;
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace AlriTec
{
	public sealed class StartGameCommand06009 : Command
	{
		private delegate bool ServerLaunchHandler(StartGameCommand06009 command, string userId, string loginToken);

		private const string DefaultEnvName = "TW;Production";

		private string _envCode = Localization.StringTable.BP();
		private string _serviceCode = string.Empty;
		private string _serviceRegion = string.Empty;
		private UserNotifier _notifier;
		private IniSectionReader _gameConfig;
		private string _loginData = string.Empty;

		private StartGameCommand06009(System.Collections.Generic.IDictionary<string, string> cmdArgs) : base(cmdArgs)
		{
		}

		public override void Execute()
		{
			_envCode = _cmdArgs.TryGetValue(Localization.StringTable.ad(), out var code) && !string.IsNullOrWhiteSpace(code)
				? code
				: Localization.StringTable.BP();
			// The resolved integer serves both as the INI server type and in the install report.
			int env = UpdateService.ResolveEnvironment(_envCode);
			_cmdArgs.TryGetValue(Localization.StringTable.G(), out var param);
			var launchParam = WebStartLaunchParameter.Parse06007(_envCode, param);
			// MessageBox is used directly here because _notifier is not loaded yet.
			if (!launchParam.HasGameTarget)
			{
				AppLogger.Write(Localization.StringTable.bK() + _envCode + Localization.StringTable.bk() + param);
				System.Windows.Forms.MessageBox.Show(Localization.StringTable.bL(), Localization.StringTable.S());
				return;
			}
			_serviceCode = launchParam.ServiceCode;
			_serviceRegion = launchParam.ServiceRegion;
			// A missing argument and one that is blank after URL decoding show the same message.
			if (!_cmdArgs.TryGetValue(Localization.StringTable.bE(), out var loginArg) || string.IsNullOrWhiteSpace(loginArg))
			{
				_notifier = ServerConfig.LoadMessages(_envCode, env);
				_notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return;
			}
			_loginData = WebUtility.UrlDecode(loginArg);
			if (string.IsNullOrWhiteSpace(_loginData))
			{
				_notifier = ServerConfig.LoadMessages(_envCode, env);
				_notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return;
			}
			_notifier = ServerConfig.LoadMessages(_envCode, env);
			_gameConfig = ServerConfig.LoadGameInfo(_serviceCode, _serviceRegion, env);
			bool isInstalled = InstallLocator.TryLocateInstall(_gameConfig, _serviceCode);
			string installResult = isInstalled ? Localization.StringTable.ae() : Localization.StringTable.bh();
			// On older Windows a missing install is reported with a separate value and does not
			// trigger the downloader below.
			if (!isInstalled && AlriTec.Utils.Utils.IsOlderThanWindows10())
			{
				installResult = Localization.StringTable.bI();
			}
			// Unlike StartGameCommand, the report is sent only when a nonblank launcher token
			// exists.
			if (_cmdArgs.TryGetValue(Localization.StringTable.aD(), out var launcherToken) && !string.IsNullOrWhiteSpace(launcherToken))
			{
				HttpHelper.DownloadString(ServerConfig.ReportInstalledUrl(launcherToken, installResult, env));
				
				string tokenDisplay = VerboseLogGate.IsEnabled ? launcherToken : Localization.StringTable.aF();
				AppLogger.Write(Localization.StringTable.bl() + tokenDisplay + Localization.StringTable.bM() + installResult + Localization.StringTable.BQ() + env);
			}
			// Older Windows falls through to login and a launch attempt even when nothing is
			// installed.
			if (!isInstalled && !AlriTec.Utils.Utils.IsOlderThanWindows10())
			{
				LaunchHostAndClient();
				return;
			}
			_notifier.Notify(Localization.StringTable.bi());
			// Login happens only after the install check, so no login occurs when the downloader
			// is started.
			LoginResult loginResult = LoginService.Login(_envCode, _loginData);
			if (!loginResult.Success)
			{
				_notifier.ShowMessage(Localization.StringTable.BX(), loginResult.Message);
				return;
			}
			if (!ResultParser.TryGetLaunchMode(_gameConfig, out var mode))
			{
				AppLogger.Write(Localization.StringTable.bm());
				_notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return;
			}
			// Modes absent from the table do nothing, and the handler result is ignored.
			if (_launchHandlers.TryGetValue(mode, out var handler))
			{
				handler(this, loginResult.UserId, loginResult.LoginToken);
			}
		}

		/// <summary>
		/// Passes environment, service code and region joined by a fixed separator; a start failure
		/// is shown and logged but not rethrown.
		/// </summary>
		private void LaunchHostAndClient()
		{
			string downloaderPath = System.AppContext.BaseDirectory + Localization.StringTable.Bq();
			string downloaderArgs = _envCode + Localization.StringTable.BU() + _serviceCode + Localization.StringTable.BU() + _serviceRegion;
			try
			{
				System.Diagnostics.Process.Start(downloaderPath, downloaderArgs);
				AppLogger.Write(Localization.StringTable.bN() + downloaderPath + Localization.StringTable.Br() + downloaderArgs);
			}
			catch (Exception ex)
			{
				MessageBox.Show(Localization.StringTable.Bu(), Localization.StringTable.BV());
				AppLogger.Write(Localization.StringTable.bn() + downloaderPath + Localization.StringTable.Br() + downloaderArgs + Localization.StringTable.bO() + ex.Message);
			}
		}

		private bool TryLocateInstall(out string installPath)
		{
			return InstallLocator.TryLocateInstall(_gameConfig, _serviceCode, out installPath);
		}

		/// <summary>
		/// Ignores userId and loginToken and starts the executable without arguments.
		/// </summary>
		private static bool LaunchInstalled(StartGameCommand06009 command, string userId, string loginToken)
		{
			string installPath;
			return command.TryLocateInstall(out installPath) && ProcessLauncher.TryStartProcess(installPath);
		}

		/// <summary>
		/// Reads the mode again to choose the argument template, then fills it with the login
		/// result's user id and token.
		/// </summary>
		private static bool LaunchWithLogin(StartGameCommand06009 command, string userId, string loginToken)
		{
			if (!command.TryLocateInstall(out var installPath))
			{
				return false;
			}
			if (!ResultParser.TryGetLaunchMode(command._gameConfig, out var mode))
			{
				AppLogger.Write(Localization.StringTable.bo());
				command._notifier.ShowMessage(Localization.StringTable.BX(), Localization.StringTable.Bx());
				return false;
			}
			string args = ResultParser.FormatTemplate(command._gameConfig, mode, userId, loginToken);
			return ProcessLauncher.TryStartProcessWithArgs(installPath, args);
		}

		private static readonly IDictionary<Mode, ServerLaunchHandler> _launchHandlers = new System.Collections.Generic.Dictionary<Mode, ServerLaunchHandler>
		{
			{
				Mode.Value0, LaunchInstalled
			},
			{
				Mode.Value1, LaunchWithLogin
			},
			{
				Mode.Value8, LaunchWithLogin
			},
			{
				Mode.Value9, LaunchWithLogin
			}
		};
	}
}
