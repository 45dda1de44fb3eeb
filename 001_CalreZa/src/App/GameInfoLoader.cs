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
        private readonly static string urlPath;
        private readonly static string file_name;

        private static IniSection Ini_Data;

        static GameInfoLoader()
        {
            iniPath = string.Empty;
            file_name = StringTable.LocalizedText38();

            Ini_Data = null;
            // The info file is kept in the log folder. The Program Files path set here is never
            // read in this class.
            iniPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + StringTable.LocalizedText39();
            urlPath = AppPaths.LogPath;
        }

        public static async Task<IniSection> LoadGameInfoAsync(string region, string code, string region_code)
        {
            int sdkEnvironment = BeanfunUrlBuilder.ResolveEnvironment(region);
            string iniurl = BeanfunUrlBuilder.BuildGameInfoIniUrl(code, region_code, sdkEnvironment);

            // 以遊戲代碼與服名稱取名，避免相同遊戲代碼不同區域服名稱之檔名衝突
            string gameKey = code + region_code;
            // Code and region form the file name, so any character not allowed in a file name is
            // rejected before a path is built.
            if (gameKey.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException(nameof(code));

            string xmlpath = urlPath + string.Format(file_name, gameKey);

            var response = await APISender.HttpGetAsync(iniurl, StringTable.LocalizedText18());
            // When the request does not return OK, an info file saved on an earlier run is read
            // instead, if one exists.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string responseJson = await response.Content.ReadAsStringAsync();
                // The file is saved as UTF-16, so IniSection must read it with the same encoding.
                File.WriteAllText(xmlpath, responseJson, Encoding.Unicode);
            }

            Ini_Data = new IniSection(xmlpath, code, region_code);
            return Ini_Data;
        }
    }
}
