/*
 * Loads and saves the settings held in Core.AppState.Config as AES-256 CBC encrypted JSON at
 * Core.AppState.ConfigFilePath. Start decrypts the file, or sets default save and install paths
 * when it is missing, blank or unreadable. Stop encrypts the current settings back to disk, and
 * Notify clears a product's manual-path flag before saving through Stop.
 */
using CalreZa.Models;
using CalreZa.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static CalreZa.Utility.Utilities;

namespace Bootstrap
{
    internal sealed class ConfigManager : Core.IDownloadNotifier
    {
        /// <summary>
        /// 更新設置
        /// </summary>
        public void Stop()
        {
            // Start passes DecryptAES256 the same ApiBaseUrl, ApiVersionPath and CBC arguments, so
            // changing either side alone leaves the saved file unreadable.
            var encryptedText = EncryptAES256(ConvertUtilities.JsonSerialize(Core.AppState.Config), Core.AppState.ApiBaseUrl, Core.AppState.ApiVersionPath, true, CipherMode.CBC);
            File.WriteAllText(Core.AppState.ConfigFilePath, encryptedText, Encoding.UTF8);
        }

        /// <summary>
        /// 設定產品為非手動指定
        /// </summary>
        public void Notify(string productID)
        {
            // Matching uses the exact ProductID. With duplicates, only the first match is changed,
            // and an unknown ID still leads to a save.
            var product = Core.AppState.Config.Products.FirstOrDefault(o => o.ProductID == productID);
            if (product != null)
            {
                product.IfSetPath = false;
            }

            Stop();
        }


        /// <summary>
        /// 讀取設置
        /// </summary>
        public void Start()
        {
            new AppConfig();
            Utilities.CheckedFolder(AppContext.BaseDirectory + Localization.StringTable.LocalizedText591(), true);
            // A missing file is created empty and given defaults, just like a blank file.
            if (File.Exists(Core.AppState.ConfigFilePath))
            {
                var encryptedText = File.ReadAllText(Core.AppState.ConfigFilePath, Encoding.UTF8);
                if (!string.IsNullOrWhiteSpace(encryptedText))
                {
                    try
                    {
                        Core.AppState.Config = ConvertUtilities.JsonDeserialize<AppConfig>(Utilities.DecryptAES256(encryptedText, Core.AppState.ApiBaseUrl, Core.AppState.ApiVersionPath, true, CipherMode.CBC), true);
                        // A saved file with no product list gets an empty one, so Notify's
                        // FirstOrDefault has a list to search.
                        Core.AppState.Config.Products ??= new List<ProductSetting>();
                    }
                    catch (Exception)
                    {
                        // If decryption or parsing throws, Config keeps its earlier value. The bad
                        // file is replaced by an empty one, which the next Start treats as blank.
                        File.Delete(Core.AppState.ConfigFilePath);
                        File.Create(Core.AppState.ConfigFilePath).Dispose();

                        Core.AppState.Config.FileSavePath = KnownFolders.GetPath(CalreZa.Utility.Utilities.KnownFolder.Downloads) + Localization.StringTable.LocalizedText223();
                        Core.AppState.Config.GameInstallPath = Localization.StringTable.LocalizedText592();
                    }
                }
                else
                {
                    Core.AppState.Config.FileSavePath = KnownFolders.GetPath(CalreZa.Utility.Utilities.KnownFolder.Downloads) + Localization.StringTable.LocalizedText223();
                    Core.AppState.Config.GameInstallPath = Localization.StringTable.LocalizedText592();
                }
            }
            else
            {
                File.Create(Core.AppState.ConfigFilePath).Dispose();
                Core.AppState.Config.FileSavePath = KnownFolders.GetPath(CalreZa.Utility.Utilities.KnownFolder.Downloads) + Localization.StringTable.LocalizedText223();
                Core.AppState.Config.GameInstallPath = Localization.StringTable.LocalizedText592();
            }
        }
    }
}
