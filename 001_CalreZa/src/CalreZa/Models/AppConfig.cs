using System.Collections.Generic;

namespace CalreZa.Models
{
    /// <summary>
    /// 應用程式的基礎配置類別，負責管理程式的核心設定資料，包含應用程式設定、檔案路徑配置、遊戲安裝路徑等重要參數的統一管理
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// 應用程式檔案的儲存路徑 (存放下載的遊戲更新檔、暫存檔案等資料的目錄路徑)
        /// </summary>
        private string? _FileSavePath;

        /// <summary>
        /// 遊戲安裝目錄路徑 (存放實際安裝遊戲檔案 (執行檔、資源檔等) 的目錄路徑)
        /// </summary>
        private string? _GameInstallPath;

        /// <summary>
        /// 遊戲產品設定清單 (包含所有可用遊戲的個別設定，如分割下載配置、安裝路徑、自動安裝選項等)
        /// </summary>
        private List<ProductSetting> _Products = new();

        /// <summary>
        /// 是否啟用 torrent manifest 完整性檢查
        /// </summary>
        private bool _EnableTorrentManifestIntegrityCheck;

        /// <summary>
        /// 單一下載作業的最大並行檔案傳輸數量
        /// </summary>
        private int _MaxConcurrentFileDownloads;

        /// <summary>
        /// 檔案儲存路徑 path
        /// </summary>
        public string? FileSavePath
        {
            // Application-wide save path; ProductSetting carries its own FileSavePath per product.
            get { return _FileSavePath; }
            set { _FileSavePath = value; }
        }

        /// <summary>
        /// 遊戲安裝位置
        /// </summary>
        public string? GameInstallPath
        {
            // Application-wide install path, separate from each product's InstallPath.
            get { return _GameInstallPath; }
            set { _GameInstallPath = value; }
        }

        /// <summary>
        /// 產品設定列表
        /// </summary>
        public List<ProductSetting> Products
        {
            // Starts as an empty list, but the setter accepts any value, including null, so a
            // loaded configuration can replace it.
            get { return _Products; }
            set { _Products = value; }
        }

        /// <summary>
        /// 控制是否啟用 torrent manifest 完整性檢查
        /// </summary>
        public bool EnableTorrentManifestIntegrityCheck
        {
            // Defaults to false, so the check is off unless configured.
            get { return _EnableTorrentManifestIntegrityCheck; }
            set { _EnableTorrentManifestIntegrityCheck = value; }
        }

        /// <summary>
        /// 同時檔案傳輸數量上限
        /// </summary>
        public int MaxConcurrentFileDownloads
        {
            // Defaults to 0 when not set; no range is enforced here, so callers must handle zero
            // or negative values.
            get { return _MaxConcurrentFileDownloads; }
            set { _MaxConcurrentFileDownloads = value; }
        }
    }
}
