using Attributes;

namespace DORROLIX.Shared.Logging;

/// <summary>
/// brivolio://start Scheme 分支專用敏感欄位 sanitize 器。
///
/// **Verbose 模式**：整段原樣印出，長度超過 16000 字元才砍成 prefix + ...(truncated)。
///
/// **預設模式**：brivolio://start 後面的 query 段逐 key 檢查，敏感 key 覆寫為 ***，其餘 scheme 結構原樣。
///
/// Verbose 開關判定走 <see cref="VerboseLogGate"/>（signal file，不用環境變數）。
/// </summary>
public static class SchemeLogSanitizer
{
    /// <summary>
    /// 對單行 log message 做 sanitize：
    /// verbose 模式整段印，長度超過上限才砍；預設模式 mask brivolio://start 之後的敏感 key。
    /// </summary>
    public static string Sanitize(string? input)
    {
        // The verbose flag is read on every call, so adding or removing the signal file takes
        // effect on the next log line.
        return GameUriScrubber.SanitizeLogInput(input, VerboseLogGate.IsEnabled);
    }

    public static string SanitizeSchemeUri(string? uri)
    {
        return GameUriScrubber.SanitizeUri(uri, VerboseLogGate.IsEnabled);
    }
}

/// <summary>
/// 讀取 BaseDirectory 下的 verbose.enable signal file 來決定是否啟用 verbose log。
/// </summary>
public static class VerboseLogGate
{
    /// <summary>
    /// 開關判定（每次呼叫都重新檢查，無需重啟即可生效；檢查失敗視為關閉）。
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                // The file is checked on each access with no caching, which costs one file-system
                // probe per call.
                return File.Exists(Path.Combine(AppContext.BaseDirectory, "verbose.enable"));
            }
            catch
            {
                // Any I/O or permission error leaves verbose off, so the default masking path is
                // used.
                return false;
            }
        }
    }
}
