using System;
using System.IO;
using Localization;

namespace CalreZa.Models
{
    /// <summary>
    /// 遊戲產品設定模型類別，用於管理單一遊戲產品的個別配置參數，包含下載路徑、安裝路徑配置、自動安裝選項及信任狀態等設定
    /// </summary>
    public class ProductSetting
	{
		/// <summary>
		/// 遊戲產品的唯一識別碼
		/// </summary>
		private string _ProductID = null!;

		/// <summary>
		/// 產品檔案路徑設定狀態，標記是否已完成路徑的設定
		/// </summary>
		private bool _IfSetPath = false;

		/// <summary>
		/// 下載檔案儲存路徑設定
		/// </summary>
		private string _FileSavePath = null!;

		/// <summary>
		/// 遊戲安裝目錄路徑設定，控制遊戲安裝後的檔案存放位置
		/// </summary>
		private string _InstallPath = null!;

		/// <summary>
		/// 遊戲啟動執行檔名稱的檔名，用於在安裝完成後自動尋找和啟動遊戲
		/// </summary>
		private string _ExcuteFileName = null!;

		/// <summary>
		/// 自動安裝模式啟用狀態
		/// </summary>
		private bool _IfAutoInstall = false;

		/// <summary>
		/// 已信任 Scatter 下載之產品版本 (`ProductData.Version`)。
		/// </summary>
		private string? _ScatterDownloadTrustedVersion = null;

		/// <summary>
		/// 已信任 Scatter 下載之根目錄路徑。
		/// </summary>
		private string? _ScatterDownloadTrustedPath = null;

		/// <summary>
		/// Scatter 安裝是否已完成登錄。
		/// </summary>
		private bool _ScatterInstallRegistryCompleted = false;

		/// <summary>
		/// Scatter 安裝之產品版本 (`ProductData.Version`)。
		/// </summary>
		private string? _ScatterInstalledCatalogVersion = null;

		/// <summary>
		/// 已以 manifest 中的 SHA256 驗證安裝資料之 `ProductData.Version`；為 <see langword="null" /> 時表示尚未驗證。
		/// </summary>
		private string? _ManifestSha256VerifiedVersion = null;

		/// <summary>
		/// `ManifestSha256VerifiedVersion` 所對應之安裝資料根資料夾完整路徑。
		/// </summary>
		private string? _ManifestSha256VerifiedPath = null;

		/// <summary>
		/// 取得或設定此產品設定項的唯一字串識別碼 `ProductID`。
		/// </summary>
		public string ProductID
		{
			get { return _ProductID; }
			set { _ProductID = value; }
		}

		/// <summary>
		/// 目前產品是否已經設定過檔案存放路徑
		/// </summary>
		public bool IfSetPath
		{
			get { return _IfSetPath; }
			set { _IfSetPath = value; }
        }

		/// <summary>
		/// 檔案儲存路徑 path
		/// </summary>
		public string FileSavePath
		{
			get { return _FileSavePath; }
			set { _FileSavePath = value; }
		}

		/// <summary>
		/// 遊戲安裝位置 如果此值為 null 或空字串 表示未設定安裝位置
		/// </summary>
		public string InstallPath
		{
			get { return _InstallPath; }
			set { _InstallPath = value; }
		}

		/// <summary>
		/// 啟動執行檔名稱 如果此值為 null 或空字串 表示未設定執行檔名稱
		/// </summary>
		public string ExcuteFileName
		{
			get { return _ExcuteFileName; }
			set { _ExcuteFileName = value; }
		}

		/// <summary>
		/// 是否啟用自動安裝
		/// </summary>
		public bool IfAutoInstall
		{
			get { return _IfAutoInstall; }
			set { _IfAutoInstall = value; }
		}

		/// <summary>
		/// 已信任 Scatter 下載之產品版本 (null 表示尚未設定)。
		/// </summary>
		public string? ScatterDownloadTrustedVersion
		{
			get { return _ScatterDownloadTrustedVersion; }
			set { _ScatterDownloadTrustedVersion = value; }
		}

		/// <summary>
		/// 已信任 Scatter 下載之根目錄完整路徑。
		/// </summary>
		public string? ScatterDownloadTrustedPath
		{
			get { return _ScatterDownloadTrustedPath; }
			set { _ScatterDownloadTrustedPath = value; }
		}

		/// <summary>
		/// Scatter 安裝是否已完成登錄。
		/// </summary>
		public bool ScatterInstallRegistryCompleted
		{
			get { return _ScatterInstallRegistryCompleted; }
			set { _ScatterInstallRegistryCompleted = value; }
		}

		/// <summary>
		/// Scatter 安裝之產品版本 (對應 <see cref="ProductData.Version" />)。
		/// </summary>
		public string? ScatterInstalledCatalogVersion
		{
			get { return _ScatterInstalledCatalogVersion; }
			set { _ScatterInstalledCatalogVersion = value; }
		}

		/// <summary>
		/// 已通過 manifest SHA256 驗證之產品版本 (對應 <see cref="ProductData.Version" />)。
		/// </summary>
		public string? ManifestSha256VerifiedVersion
		{
			get { return _ManifestSha256VerifiedVersion; }
			set { _ManifestSha256VerifiedVersion = value; }
		}

		/// <summary>
		/// 通過 manifest SHA256 驗證時所記錄之安裝資料夾完整路徑。
		/// </summary>
		public string? ManifestSha256VerifiedPath
		{
			get { return _ManifestSha256VerifiedPath; }
			set { _ManifestSha256VerifiedPath = value; }
		}

		/// <summary>
		/// 檢查此設定的 manifest SHA256 信任狀態是否符合指定的版本和安裝資料夾。
		/// </summary>
		/// <param name="pd">被驗證的產品資料 (取其版本號，與 <see cref="ProductData.Version" /> 比對，不分大小寫)。</param>
		/// <param name="saveRoot">安裝資料所在路徑 (使用 <see cref="System.IO.Path.GetFullPath" /> 標準化路徑)。</param>
		/// <returns>版本與路徑皆符合時為 <see langword="true" />；否則為 <see langword="false" />。</returns>
		public bool IsManifestSha256TrustActive(ProductData pd, string saveRoot)
		{
			// Trust needs both a recorded version and a recorded path; either one missing means
			// unverified.
			if (string.IsNullOrWhiteSpace(ManifestSha256VerifiedVersion) || string.IsNullOrWhiteSpace(ManifestSha256VerifiedPath))
            {
                return false;
            }

			// The version is compared case-insensitively, so "1.0.A" and "1.0.a" count as the same
			// version.
			if (!string.Equals(ManifestSha256VerifiedVersion, pd.Version, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

			// Checked before GetFullPath, which throws on an empty or whitespace path.
			if (string.IsNullOrWhiteSpace(saveRoot))
            {
                return false;
            }

			// Both sides are normalized so relative paths or redundant segments pointing at the
			// same folder still match; the comparison also ignores case.
			return string.Equals(Path.GetFullPath(saveRoot), Path.GetFullPath(ManifestSha256VerifiedPath), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// 將 Manifest SHA256 信任狀態繫結至目前的版本與安裝路徑。
		/// </summary>
		/// <param name="pd">下載清單中對應的產品資料。</param>
		/// <param name="saveRoot">安裝資料所在資料夾的路徑。</param>
		public void SetManifestSha256Trust(ProductData pd, string saveRoot)
		{
			// Stores the version exactly as given, while the path is stored already normalized.
			ManifestSha256VerifiedVersion = pd.Version;
			// GetFullPath throws on an empty or whitespace saveRoot, and then the version set
			// above is left recorded without a path.
			ManifestSha256VerifiedPath = Path.GetFullPath(saveRoot);
		}

		/// <summary>
		/// 清除 Manifest SHA256 信任狀態。
		/// </summary>
		public void ClearManifestSha256Trust()
		{
			ManifestSha256VerifiedVersion = null;
			ManifestSha256VerifiedPath = null;
		}

		/// <summary>
		/// 是否記錄 Scatter 安裝或下載的狀態
		/// </summary>
		public bool HasScatterClientState()
        {
            // True if any single Scatter field is set; the manifest SHA256 fields are not
            // considered.
            return ScatterInstallRegistryCompleted
				|| !string.IsNullOrWhiteSpace(ScatterDownloadTrustedVersion)
				|| !string.IsNullOrWhiteSpace(ScatterDownloadTrustedPath)
				|| !string.IsNullOrWhiteSpace(ScatterInstalledCatalogVersion);
		}

		/// <summary>
		/// 清除 Scatter 下載信任狀態。
		/// </summary>
		public void ClearScatterDownloadTrust()
		{
			ScatterDownloadTrustedVersion = null;
			ScatterDownloadTrustedPath = null;
		}

		/// <summary>
		/// Scatter 用戶端狀態被重設；不包括 Manifest SHA256 狀態。
		/// </summary>
		public void ClearScatterClientState()
		{
			// Clears the download trust first, then the install fields; the manifest SHA256 trust
			// is left intact.
			ClearScatterDownloadTrust();
			ScatterInstallRegistryCompleted = false;
			ScatterInstalledCatalogVersion = null;
		}

		/// <summary>
		/// 將 <see cref="ExcuteFileName" /> 解析為 <see cref="FileSavePath" /> 下的完整路徑；未設定時回傳預設名稱。
		/// </summary>
		public string InstallExcuteFilePath
		{
			get
			{
				// Falls back to a localized default text when either the base path or the file
				// name is missing or whitespace.
				if (string.IsNullOrWhiteSpace(FileSavePath) || string.IsNullOrWhiteSpace(ExcuteFileName))
				{
					return StringTable.LocalizedText18();
				}

				// Forward slashes are normalized and leading separators removed; otherwise
				// Path.Combine would treat a rooted name such as "\game.exe" as absolute and drop
				// the base.
				string rel = ExcuteFileName
					.Replace('/', Path.DirectorySeparatorChar)
					.TrimStart(Path.DirectorySeparatorChar);
				// A trailing separator is trimmed before combining, e.g. "C:\Games\" with
				// "bin/app.exe" gives "C:\Games\bin\app.exe"; a drive root such as "D:\" keeps it.
				string basePath = Path.TrimEndingDirectorySeparator(FileSavePath);
				// The result is normalized, so ".." segments in the file name can lead outside
				// FileSavePath.
				return Path.GetFullPath(Path.Combine(basePath, rel));
			}
		}
	}
}
