/*
 * Downloads the game-info INI for a game code and service region, saves it as a file under the log
 * folder, and returns an IniSection built on that file. The static constructor fixes the target
 * folder and file-name format once. LoadGameInfoAsync then resolves the environment from the
 * region, builds the URL, checks the file key and fetches the INI. It overwrites the file only on
 * HTTP 200, but builds the IniSection from the same path either way, so on a failed download it
 * sees whatever file an earlier call left there.
 */
using Core;
using CalreZa.Utility;
using DORROLIX.Shared.Beanfun;
using Localization;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace App
{
    internal class GameInfoLoader
    {
        private readonly static string iniPath;
        private readonly static string infoFolder;
        private readonly static string infoFileNameFormat;

        private static IniSection gameInfo;

        static GameInfoLoader()
        {
            iniPath = string.Empty;
            infoFileNameFormat = StringTable.LocalizedText38();

            gameInfo = null;
            iniPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + StringTable.LocalizedText39();
            infoFolder = AppPaths.LogPath;
        }

        public static async Task<IniSection> LoadGameInfoAsync(string region, string code, string serviceRegion)
        {
            int sdkEnvironment = BeanfunUrlBuilder.ResolveEnvironment(region);
            string iniurl = BeanfunUrlBuilder.BuildGameInfoIniUrl(code, serviceRegion, sdkEnvironment);

            // 以遊戲代碼與服名稱取名，避免相同遊戲代碼不同區域服名稱之檔名衝突
            string gameKey = code + serviceRegion;
            // The key is checked before any request is sent, because it becomes part of a file
            // name; for example, code "A1" with region "TW" gives the key "A1TW".
            if (gameKey.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException(nameof(code));

            // This is plain string concatenation, so no separator is added between the folder and
            // the formatted name.
            string infoFilePath = infoFolder + string.Format(infoFileNameFormat, gameKey);

            var response = await APISender.HttpGetAsync(iniurl, StringTable.LocalizedText18());
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string responseText = await response.Content.ReadAsStringAsync();
                // Written as UTF-16 with a byte-order mark, replacing any earlier copy of the
                // file.
                File.WriteAllText(infoFilePath, responseText, Encoding.Unicode);
            }

            // The section is also kept in a static field, so it stays after the call; only the
            // last call's result is held.
            gameInfo = new IniSection(infoFilePath, code, serviceRegion);
            return gameInfo;
        }
    }
}
