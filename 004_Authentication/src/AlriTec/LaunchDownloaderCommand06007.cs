/*
 * Starts the downloader executable in the application directory, with arguments built from the
 * decoded launch parameter. Before that, when a nonblank launcher token is present, it reports to
 * the server for the resolved environment and logs the token, masked unless verbose logging is on.
 * A missing or blank environment code falls back to a fixed default.
 */
using System;
using Authentication;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using DORROLIX.Shared.WebStart;

namespace AlriTec
{
    public sealed class LaunchDownloaderCommand06007 : Command
    {
        private const string DefaultEnvName = "TW;Production";

        private LaunchDownloaderCommand06007(System.Collections.Generic.IDictionary<string, string> cmdArgs)
            : base(cmdArgs)
        {
        }

        public override void Execute()
        {
            string envCode = _cmdArgs.TryGetValue(Localization.StringTable.ad(), out var code) && !string.IsNullOrWhiteSpace(code)
                ? code
                : Localization.StringTable.BP();

            if (_cmdArgs.TryGetValue(Localization.StringTable.aD(), out var launcherToken) && !string.IsNullOrWhiteSpace(launcherToken))
            {
                var env = UpdateService.ResolveEnvironment(envCode);
                HttpHelper.DownloadString(ServerConfig.ReportInstalledUrl(launcherToken, Localization.StringTable.ae(), env));
                
                string tokenDisplay = VerboseLogGate.IsEnabled ? launcherToken : Localization.StringTable.aF();
                AppLogger.Write(Localization.StringTable.Bp() + tokenDisplay + Localization.StringTable.BQ() + env);
            }

            // param stays null when the key is absent and is passed on as null.
            _cmdArgs.TryGetValue(Localization.StringTable.G(), out var param);

            var launchParam = WebStartLaunchParameter.Parse06007(envCode, param);

            string downloaderPath = System.AppContext.BaseDirectory + Localization.StringTable.Bq();
            // The downloader receives the parsed parameter re-serialized as a pipe string, not the
            // raw encrypted value.
            string args = launchParam.ToPipeString();

            ProcessHelper.Start(downloaderPath, args);

            AppLogger.Write(Localization.StringTable.BR() + downloaderPath + Localization.StringTable.Br() + args);
        }
    }
}
