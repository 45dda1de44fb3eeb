namespace CalreZa.Models
{
    /// <summary>
    /// 檔案下載資訊儲存模型類別，用於管理單一檔案下載過程的相關資訊和進度狀態，包含檔案資訊、下載路徑、檔案大小及是否已經下載完成等數據
    /// </summary>
    public class DownloadFileInfo
    {
        /// <summary>
        /// 下載檔案的完整檔案名稱
        /// </summary>
        private string _FileName = null!;

        /// <summary>
        /// 檔案下載來源的遠端 URL 網址路徑
        /// </summary>
        private string _FileUrl = null!;

        /// <summary>
        /// 檔案下載後在本機儲存時的完整系統路徑位置
        /// </summary>
        private string _FileSavePath = null!;

        /// <summary>
        /// 下載檔案的總大小，以位元組為單位計算的大小值
        /// </summary>
        private long _FileSize;

        /// <summary>
        /// 目前已經成功下載完成的檔案大小，以位元組為單位計算的進度值
        /// </summary>
        private long _CompletedFileSize;

        /// <summary>
        /// 下載檔案是否已經完全下載完成的標記，true 表示已經完全下載完成，false 表示尚未完成
        /// </summary>
        private bool _Completed;

        /// <summary>
        /// 檔案名稱
        /// </summary>
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        /// <summary>
        /// 檔案下載網址
        /// </summary>
        public string FileUrl
        {
            get { return _FileUrl; }
            set { _FileUrl = value; }
        }

        /// <summary>
        /// 檔案儲存位置
        /// </summary>
        public string FileSavePath
        {
            get { return _FileSavePath; }
            set { _FileSavePath = value; }
        }

        /// <summary>
        /// 檔案總大小，以位元組為單位
        /// </summary>
        public long FileSize
        {
            // Total size in bytes; long allows files larger than 2 GB.
            get { return _FileSize; }
            set { _FileSize = value; }
        }

        /// <summary>
        /// 已下載完成的檔案大小，以位元組為單位，用於顯示下載進度
        /// </summary>
        public long CompletedFileSize
        {
            // Bytes received so far; nothing here keeps it within 0..FileSize, so progress math
            // should clamp it.
            get { return _CompletedFileSize; }
            set { _CompletedFileSize = value; }
        }

        /// <summary>
        /// 檔案是否已下載完成
        /// </summary>
        public bool Completed
        {
            // Set independently of the sizes: CompletedFileSize equal to FileSize does not set
            // this flag, and this flag does not update the sizes.
            get { return _Completed; }
            set { _Completed = value; }
        }
    }
}
