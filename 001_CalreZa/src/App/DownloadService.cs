/*
 * Fetches the product list and per-product data from JSON APIs, downloads and parses a torrent
 * file, checks a temporary folder against a stored check code, and downloads files over HTTP with
 * byte-range resume. DownloadFileAsync first calls RefreshFileProgress to read how many bytes are
 * already on disk, then requests the rest from that offset and writes it in 64 KB chunks,
 * reporting byte deltas through a callback. A static pause flag, set and cleared through
 * PauseDownloads and ResumeDownloads, is checked after every chunk and halts every running
 * download across instances. The static exception classifiers let callers separate disk-full and
 * file-in-use failures, which are not retried, from transient network and server errors.
 */
using BencodeNET.Parsing;
using BencodeNET.Torrents;
using CalreZa.Enum;
using CalreZa.Models;
using CalreZa.Utility;
using Localization;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace App
{
    /// <summary>
    /// Each instance holds only the info source URL picked by its constructor; the HTTP client, its
    /// handler and the pause flag are static and shared by every instance.
    /// </summary>
    internal class DownloadService
    {
        #region 變數

        #region 靜態區
        // 設定緩衝區大小為 64KB
        private const int bufferSize = 65536;
        /// <summary>
        /// 遊戲信息源
        /// </summary>
        private string InfoSourceUrl = StringTable.LocalizedText76();
        //
        public DownloadService() { }
        //
        public DownloadService(string regionCode)
        {
            // A region code equal to LocalizedText79 keeps the same source as the parameterless
            // constructor, while LocalizedText77 and any other value, including null, switch to
            // LocalizedText78.
            if (regionCode == StringTable.LocalizedText77())
            {
                InfoSourceUrl = StringTable.LocalizedText78();
            }
            else if (regionCode == StringTable.LocalizedText79())
            {
                InfoSourceUrl = StringTable.LocalizedText76();
            }
            else
            {
                InfoSourceUrl = StringTable.LocalizedText78();
            }
        }

        public void PauseDownloads()
        {
            // The field is static, so it stops every running download in every instance.
            _downloadPause = true;
        }

        public void ResumeDownloads()
        {
            // Clearing the flag does not restart a download that already returned on pause; the
            // caller must call DownloadFileAsync again, which resumes from the size on disk.
            _downloadPause = false;
        }

        #endregion

        #endregion

        #region APIRead

        /// <summary>
        /// API 回應的產品清單
        /// </summary>
        /// <returns></returns>
        public (ProductList? OProductList, string Message) GetProductList()
        {
            // Errors are logged and turned into a null list with LocalizedText81 as the message,
            // so callers check for null instead of catching; on success the message is
            // LocalizedText18.
            try
            {
                return (ApiSenderExtend.APIRestResponse<ProductList>(new APIQueryModel()
                {
                    ApiUrl = InfoSourceUrl,
                    FormMethod = HttpMethodEnum.Get,
                    DataType = ContentTypeEnum.Json,
                }, false, null).Item1, StringTable.LocalizedText18());
            }
            catch (Exception e)
            {
                Logger.Log(StringTable.LocalizedText80() + e.Message, false);
                return (null, StringTable.LocalizedText81());
            }
        }

        /// <summary>
        /// 取遊戲資訊
        /// </summary>
        /// <param name="productInfo"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<ProductData> GetProductDataAsync(ProductInfo productInfo)
        {
            // The request goes to the URL carried in productInfo.InfoData, not to the service's
            // info source URL.
            try
            {
                // 嘗試訪問 API，並獲取遊戲信息
                return (await ApiSenderExtend.APIRestResponseAsync<ProductData>(new APIQueryModel()
                {
                    ApiUrl = productInfo.InfoData,
                    FormMethod = HttpMethodEnum.Get,
                    DataType = ContentTypeEnum.Json,
                }, false, null)).Item1;
            }
            catch (Exception ex)
            {
                // Unlike GetProductList, failures here are logged and rethrown, so the caller sees
                // the original exception.
                Logger.Log(StringTable.LocalizedText387() + ex.Message, false);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Gets the torrent.
        /// </summary>
        /// <param name="torrentFileUrl">The torrent file URL.</param>
        /// <param name="apiTag">The API tag.</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<Torrent> DownloadTorrentAsync(string torrentFileUrl, string apiTag)
        {
            try
            {
                // 抓取 API 回應資料
                using HttpResponseMessage result = await APISender.HttpGetAsync(torrentFileUrl, StringTable.LocalizedText18());

                //將torrent檔案
                Torrent? torrent = null;
                // The whole response body is copied into memory before parsing, so the torrent
                // file is held fully in RAM once.
                await using (Stream stream = await result.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    // 將流讀到 MemoryStream
                    using (MemoryStream ms = new MemoryStream())
                    {
                        await stream.CopyToAsync(ms).ConfigureAwait(false);
                        // Rewinding is required because CopyToAsync leaves the position at the
                        // end, where the parser would find no data.
                        ms.Position = 0;

                        // 解析 Bencode torrent 檔
                        BencodeParser parser = new BencodeParser();
                        torrent = parser.Parse<Torrent>(ms);
                    }
                }
                return torrent!;
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so both HTTP failures and Bencode parse failures reach the
                // caller.
                Logger.Log(StringTable.LocalizedText388() + ex.Message, false);
                throw;
            }
        }

        #region 非同步
        #region 檢查檔案
        /// <summary>
        /// 檢查目標資料夾是否存在
        /// </summary>
        /// <param name="fileName">暫存檔的檔名</param>
        /// <param name="checkedFolder">要檢查的目標資料夾路徑</param>
        /// <param name="folderCreate">如果資料夾不存在是否創建，true=創建,false=不創建</param>
        /// <returns>是否存在</returns>
        public TempFileInfo? ListFiles(string fileName, string checkedFolder, bool folderCreate)
        {
            // Returns null when Utilities.CheckedFolder reports false or when the search finds no
            // files.
            if (Utilities.CheckedFolder(checkedFolder, folderCreate))
            {
                // 掃描檔案
                TempFileInfo oTempFileInfo = new();
                DirectoryInfo tmpFolderInfo = new(checkedFolder);
                // The search covers all subfolders, so nested files are included in the list.
                FileInfo[] tmpFiles = tmpFolderInfo.GetFiles(StringTable.LocalizedText82(), SearchOption.AllDirectories);
                if (tmpFiles.Length > 0)
                {
                    // The marker file that holds the check code is excluded; if it is the only
                    // match, the result is non-null with an empty FileList.
                    oTempFileInfo.FileList = tmpFiles.Where(s => s.Name != fileName + StringTable.LocalizedText84()).ToList();
                    return oTempFileInfo;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 檢查檔案夾是否存在有暫存檔
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="checkedFolder"></param>
        /// <param name="checkCode"></param>
        /// <param name="folderCreate"></param>
        /// <returns></returns>
        public TempFileInfo? ValidateCachedFile(string fileName, string checkedFolder, string checkCode, bool folderCreate)
        {

            // Path of the marker file that stores checkCode; the finally block writes it whenever
            // it is missing at exit, including after the folder was wiped or an exception was
            // thrown.
            string tmpSaveFilePath = checkedFolder + StringTable.LocalizedText83() + fileName + StringTable.LocalizedText84();

            try
            {
                ListFiles(fileName, checkedFolder, folderCreate);
                TempFileInfo? oTempFileInfo = null;
                // 掃描檔案
                var tmpFolderInfo = new DirectoryInfo(checkedFolder);
                var tmpFiles = tmpFolderInfo.GetFiles(StringTable.LocalizedText82(), SearchOption.AllDirectories);
                // Three outcomes: the marker matches checkCode and the cached files are returned;
                // the marker is missing or different and the whole folder is deleted; or there are
                // no files at all, a fresh marker is written and null is returned.
                if (tmpFiles.Length > 0)
                {
                    bool deleteTempFile = true;
                    var tmpFile = tmpFiles.FirstOrDefault(s => s.Name == fileName + StringTable.LocalizedText84());
                    if (tmpFile != null)
                    {
                        // 不讀全檔，只讀小檔
                        oTempFileInfo = new TempFileInfo();
                        // The marker is small, so reading it whole is cheap; its text is compared
                        // exactly with no trimming, so any extra whitespace makes the match fail.
                        oTempFileInfo.FileCheckCode = File.ReadAllText(tmpFile.FullName);
                        if (oTempFileInfo.FileCheckCode == checkCode)
                        {
                            // On a match FileList holds every cached file except the marker, for
                            // the caller to reuse.
                            oTempFileInfo.FileList = tmpFiles.Where(s => s.Name != fileName + StringTable.LocalizedText84()).ToList();
                            deleteTempFile = false;
                        }
                        else
                        {
                            // 暫存檔清除
                            tmpFolderInfo.Delete(recursive: true);
                        }
                    }
                    else
                    {
                        // 暫存檔清除
                        tmpFolderInfo.Delete(recursive: true);
                    }

                    // After a deletion the folder is recreated so the finally block can write the
                    // new marker into it.
                    if (deleteTempFile)
                    {
                        Utilities.CheckedFolder(checkedFolder, true);
                    }
                    // After a mismatch this is a TempFileInfo carrying the old check code and no
                    // reused file list; when the marker was missing it is null.
                    return oTempFileInfo;
                }
                else
                {
                    // An empty folder gets its marker here; the finally block then skips the write
                    // because the file exists.
                    File.WriteAllText(tmpSaveFilePath, checkCode, Encoding.UTF8);
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Also runs on the mismatch path, so the recreated folder ends up holding only a
                // marker with the new checkCode.
                if (!File.Exists(tmpSaveFilePath))
                {
                    File.WriteAllText(tmpSaveFilePath, checkCode, Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// 驗證檔案大小是否正確
        /// </summary>
        /// <param name="oItem"></param>
        public static void RefreshFileProgress(DownloadFileInfo oItem)
        {
            // Brings the progress fields in line with the file on disk; any exception is swallowed
            // and the method simply returns.
            try
            {
                // A blank path or a missing file returns without touching the fields, so earlier
                // values stay.
                if (String.IsNullOrWhiteSpace(oItem.FileSavePath)) return;
                if (!File.Exists(oItem.FileSavePath)) return;
                var actual = new FileInfo(oItem.FileSavePath).Length;
                // A file at or past the expected size counts as complete: 1,500 bytes on disk with
                // FileSize 1,000 sets CompletedFileSize to 1,000 and Completed to true, while 400
                // bytes sets 400 and false.
                if (actual >= oItem.FileSize)
                {
                    oItem.CompletedFileSize = oItem.FileSize;
                    oItem.Completed = true;
                }
                else
                {
                    oItem.CompletedFileSize = actual;
                    oItem.Completed = false;
                }
            }
            catch { }
        }
        #endregion 檢查檔案

        #region 例外分類

        internal static bool IsDiskFullException(Exception? ex)
        {
            // AggregateException is flattened so a disk-full error nested at any depth of
            // aggregates still counts.
            if (ex is AggregateException aggregate)
            {
                return aggregate.Flatten().InnerExceptions.Any(IsDiskFullException);
            }

            // Walks the InnerException chain, so an IOException wrapped in another exception still
            // matches.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (current is IOException ioException)
                {
                    // The HResult values are tested first; message text is the fallback when a
                    // wrapper or platform reports a different code.
                    if (ioException.HResult == unchecked((int)0x80070070) || ioException.HResult == unchecked((int)0x80070027))
                    {
                        return true;
                    }
                    string message = ioException.Message ?? StringTable.LocalizedText18();
                    if (message.Contains(StringTable.LocalizedText85(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (message.Contains(StringTable.LocalizedText86(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    // LocalizedText87 alone is not enough; it must appear together with
                    // LocalizedText88 or LocalizedText89.
                    if (message.Contains(StringTable.LocalizedText87(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (message.Contains(StringTable.LocalizedText88(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.LocalizedText89(), StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            // Non-IO exceptions never match, even if their message contains the same text.
            return false;
        }

        internal static bool IsFileInUseException(Exception? ex)
        {
            if (ex is AggregateException aggregate)
            {
                return aggregate.Flatten().InnerExceptions.Any(IsFileInUseException);
            }

            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (current is IOException ioException)
                {
                    // Cast to uint so the test against the unsigned literal compares the same bit
                    // pattern.
                    uint hResult = unchecked((uint)ioException.HResult);
                    if (hResult == 0x80070020u)
                    {
                        return true;
                    }
                    string message = ioException.Message ?? StringTable.LocalizedText18();
                    // Any one of the four message fragments is enough, unlike the paired test in
                    // IsDiskFullException.
                    if (message.Contains(StringTable.LocalizedText90(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (message.Contains(StringTable.LocalizedText91(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (message.Contains(StringTable.LocalizedText92(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (message.Contains(StringTable.LocalizedText93(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool IsRetryableException(Exception ex)
        {
            // Disk-full and file-in-use are tested first because both are IOExceptions, which
            // would otherwise reach the general IOException case below and be retried.
            if (IsDiskFullException(ex))
            {
                return false;
            }
            if (IsFileInUseException(ex))
            {
                return false;
            }
            // Cancellation, including HttpClient timeouts that surface as TaskCanceledException,
            // is treated as transient.
            if (ex is TaskCanceledException)
            {
                return true;
            }
            if (ex is OperationCanceledException)
            {
                return true;
            }
            if (ex is HttpRequestException httpException)
            {
                // No status code means the request failed before any response arrived, such as a
                // connection error, so it is retried.
                if (!httpException.StatusCode.HasValue)
                {
                    return true;
                }
                int statusCode = (int)httpException.StatusCode.Value;
                // For example 503 or 429 is retried, while 404 or 403 returns false; for HTTP
                // errors the inner exception is never consulted.
                if (statusCode == 408 || statusCode == 429)
                {
                    return true;
                }
                if (statusCode >= 500 && statusCode < 600)
                {
                    return true;
                }
                return false;
            }
            // For other exception types, a retryable cause anywhere down the inner chain makes the
            // whole exception retryable, and this is tested before the type checks below.
            if (ex.InnerException != null && IsRetryableException(ex.InnerException))
            {
                return true;
            }
            if (ex is SocketException)
            {
                return true;
            }
            if (ex is IOException)
            {
                return true;
            }
            // Anything else, such as argument or format errors, counts as permanent.
            return false;
        }

        #endregion 例外分類

        #region 下載方式
        /// <summary>
        /// 全域共享的 HttpClient，設定較高的併發連線數
        /// </summary>
        private static readonly SocketsHttpHandler _sharedHttpHandler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            MaxConnectionsPerServer = 64,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// Decompression is off, so the bytes written are the bytes the server counts for Range
        /// offsets; up to 64 connections per server allow parallel file downloads, and pooled
        /// connections are replaced every 10 minutes. The 24-hour timeout keeps long downloads from
        /// hitting the default 100-second limit, and passing false leaves the handler alive if this
        /// client is disposed.
        /// </summary>
        internal static readonly HttpClient SharedHttpClient = new HttpClient(_sharedHttpHandler, false)
        {
            Timeout = TimeSpan.FromHours(24)
        };

        /// <summary>
        /// Read after every chunk in DownloadFileAsync; changed only by PauseDownloads and
        /// ResumeDownloads.
        /// </summary>
        private static bool _downloadPause = false;

        /// <summary>
        /// Probes whether the server accepts a request starting at CompletedFileSize; only headers
        /// are awaited and the response is disposed without reading the body. Errors thrown by
        /// SendAsync are outside the try and propagate; only a non-success status yields false.
        /// </summary>
        public async Task<bool> TryResumeDownloadAsync(DownloadFileInfo oItem, HttpClient client)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, oItem.FileUrl);
            request.Headers.Range = new RangeHeaderValue(oItem.CompletedFileSize, null);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// DownloadFileAsync returns AlreadyComplete both when nothing had to be fetched and when
        /// the stream ran to its end, and Downloaded when it stopped on pause.
        /// </summary>
        internal enum DownloadResult
        {
            AlreadyComplete = 0,
            Downloaded = 1
        }

        public async Task<DownloadResult> DownloadFileAsync(DownloadFileInfo oItem, Action<int, bool, bool, bool, string> onProgressUpdate)
        {
            // Refreshing first makes CompletedFileSize match the file on disk, so the Range offset
            // below is the real partial size.
            RefreshFileProgress(oItem);
            // 检查文件是否已经下载完成
            if (oItem.Completed || oItem.CompletedFileSize >= oItem.FileSize)
            {
                oItem.Completed = true;
                oItem.CompletedFileSize = oItem.FileSize;
                return DownloadResult.AlreadyComplete;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, oItem.FileUrl);
                // Open-ended range from the first missing byte; with CompletedFileSize 0 this asks
                // for the whole file.
                request.Headers.Range = new RangeHeaderValue(oItem.CompletedFileSize, null);
                long totalLength;

                using (var response = await SharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // ContentRange.Length is the full resource size, not the remaining bytes;
                    // without a Content-Range header, as in a plain 200 reply, it falls back to 1.
                    totalLength = response.Content.Headers.ContentRange?.Length ?? 1L;
                    if (totalLength < 1)
                    {
                        totalLength = 1L;
                    }

                    await using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        // 確保目錄存在
                        var directory = Path.GetDirectoryName(oItem.FileSavePath);
                        if (!string.IsNullOrEmpty(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        // 以 FileStream 開啟
                        // A server that ignores the Range header sends the whole file, which then
                        // replaces the partial one instead of following it.
                        FileMode writeMode = response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create;
                        // FileShare.ReadWrite lets other handles open the file while this stream
                        // writes to it.
                        await using (FileStream writeStream = new FileStream(oItem.FileSavePath, writeMode, FileAccess.Write, FileShare.ReadWrite, bufferSize: bufferSize, useAsync: true))
                        {
                            byte[] buffer = new byte[bufferSize];
                            // Counts bytes received since the last progress report, not since the
                            // start, so the callback always gets deltas.
                            int totalRead = 0;

                            // A 10,000,000-byte file gives a 100,000-byte threshold; a
                            // 1,000,000-byte file or a missing length gives the 65,536-byte floor.
                            long progressThreshold = Math.Max(totalLength / 100L, 65536L); // 總大小的1%
                            long lastProgressTime = 0;     //上次回報進度的時間
                            int bytesRead;
                            //開始下載
                            while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                            {
                                // 寫入磁碟
                                await writeStream.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);
                                //判斷檔案完成的百分比數值
                                totalRead += bytesRead;

                                long now = Stopwatch.GetTimestamp();
                                // 顯著變化條件：大於一定數據量或間隔超過 0.12 秒
                                if (totalRead >= progressThreshold || (now - lastProgressTime >= 1_200_000))// 0.12 秒
                                {
                                    //總表進度出現更新
                                    onProgressUpdate(totalRead, false, false, false, StringTable.LocalizedText18());
                                    lastProgressTime = now;
                                    // Resetting makes the next report carry only bytes written
                                    // after this one.
                                    totalRead = 0;
                                }

                                // Checked after each chunk is written, so a pause stops within one
                                // 64 KB read and leaves a partial file that the next call resumes
                                // through Range.
                                if (_downloadPause)
                                {
                                    await writeStream.FlushAsync().ConfigureAwait(false);
                                    // Reports any bytes not yet reported, with the second flag set
                                    // and the third clear to mark a stop rather than a finish.
                                    onProgressUpdate(totalRead, true, false, false, StringTable.LocalizedText18());
                                    return DownloadResult.Downloaded;
                                }
                            }
                            // Reached when the server closes the stream; the final report sets
                            // both flags to mark completion.
                            await writeStream.FlushAsync().ConfigureAwait(false);
                            //總表進度出現更新
                            onProgressUpdate(totalRead, true, true, false, StringTable.LocalizedText18());
                            // Re-reads the file length so Completed reflects what actually landed
                            // on disk, which may be short if the stream ended early.
                            RefreshFileProgress(oItem);
                            return DownloadResult.AlreadyComplete;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged with the URL and rethrown; callers can pass the exception to
                // IsRetryableException before calling again, which resumes from the bytes already
                // saved.
                Logger.Log(StringTable.LocalizedText386() + oItem.FileUrl + StringTable.LocalizedText368() + ex.Message, false);
                throw;
            }
        }

        #endregion 下載方式

        #endregion 非同步
    }
}
