/*
 * Supplies the server-side configuration. It downloads the messages file and the game-info file
 * into the application folder, wraps each in a reader and caches it for the rest of the process.
 * It also builds the install-report and OTP URLs. The builders that carry build details call
 * AppInfo.EnsureInitialized first, so version, hash and platform are set before they are read.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using AlriTec.Utils;
using Microsoft.Win32;
using Process = DORROLIX.Shared.Process.ProcessHelper;

namespace Authentication
{
    internal class ServerConfig
    {
        private static readonly string baseDirectory;

        private static readonly string auxiliaryFileName;

        private static readonly string gameInfoFileName;

        private static readonly string messagesFileName;

        /// <summary>
        /// Cached after the first LoadMessages call; later calls return it whatever arguments they
        /// pass.
        /// </summary>
        private static UserNotifier messages;

        /// <summary>
        /// Cached after the first LoadGameInfo call, so a later call with another service code
        /// still gets the first one's reader.
        /// </summary>
        private static IniSectionReader gameInfo;

        static ServerConfig()
        {
            baseDirectory = string.Empty;
            auxiliaryFileName = Localization.StringTable.T();
            gameInfoFileName = Localization.StringTable.t();
            messagesFileName = Localization.StringTable.U();
            messages = null;
            gameInfo = null;
            baseDirectory = AppContext.BaseDirectory;
        }

        public static UserNotifier LoadMessages(string envCode, int serverType)
        {
            if (ServerConfig.messages == null)
            {
                var url = DORROLIX.Shared.Beanfun.BeanfunUrlBuilder.BuildMessagesIniUrl(serverType);
                string messagesPath = ServerConfig.baseDirectory + ServerConfig.messagesFileName;
                // A download that fails with a network or IO error leaves the file as it was, so
                // the reader then parses whatever copy is already on disk.
                HttpHelper.DownloadToFile(url, messagesPath);
                ServerConfig.messages = new UserNotifier(messagesPath, envCode);
            }
            return ServerConfig.messages;
        }

        public static IniSectionReader LoadGameInfo(string serviceCode, string serviceRegion, int serverType)
        {
            if (ServerConfig.gameInfo == null)
            {
                // Version, hash and platform go into the game-info URL, so they must be set first.
                AppInfo.EnsureInitialized();
                var url = DORROLIX.Shared.Beanfun.BeanfunUrlBuilder.BuildGameInfoIniUrl(serviceCode, serviceRegion, serverType, AppInfo.GetVersion(), AppInfo.GetHash(), AppInfo.GetPlatform());
                string gameInfoPath = ServerConfig.baseDirectory + ServerConfig.gameInfoFileName;
                HttpHelper.DownloadToFile(url, gameInfoPath);
                ServerConfig.gameInfo = new IniSectionReader(gameInfoPath, serviceCode, serviceRegion);
            }
            return ServerConfig.gameInfo;
        }

        public static string ReportInstalledUrl(string serviceCode, string installResult, int serverType)
        {
            return DORROLIX.Shared.Beanfun.BeanfunUrlBuilder.BuildReportInstalledUrl(serviceCode, installResult, serverType);
        }

        public static string BuildOtpUrl(string sn, string webToken, string secretCode, string ppppp, string serviceCode, string serviceRegion, string serviceAccount, string createTime, int serverType)
        {
            AppInfo.EnsureInitialized();
            return DORROLIX.Shared.Beanfun.BeanfunUrlBuilder.BuildOtpUrl(sn, webToken, secretCode, ppppp, serviceCode, serviceRegion, serviceAccount, createTime, serverType, AppInfo.GetVersion(), AppInfo.GetHash(), AppInfo.GetPlatform());
        }

        public static string BuildOtpUrlFromLaunchTicket(string sn, string launchTicket, int serverType)
        {
            AppInfo.EnsureInitialized();
            return DORROLIX.Shared.Beanfun.BeanfunUrlBuilder.BuildOtpUrlFromLaunchTicket(sn, launchTicket, serverType, AppInfo.GetVersion(), AppInfo.GetHash(), AppInfo.GetPlatform());
        }
    }
}
