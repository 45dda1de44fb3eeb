namespace DORROLIX.Shared.Beanfun;

/// <summary>
/// Beanfun 啟動流程 URL 建構 helper。
///
/// messages.ini URL、GameInfo.ini URL、install.report URL、login_otp.php URL。
/// 環境判定（environment）與 base URL 統一集中。
/// </summary>
public static class BeanfunUrlBuilder
{
    /// <summary>Production base URL（environment=0）。</summary>
    private const string BaseUrlProduction = "https://tw.beanfun.com/";

    /// <summary>SandBox base URL（environment 非 0）。</summary>
    private const string BaseUrlSandbox = "https://oatw.beanfun.com/";

    /// <summary>
    /// messages.ini URL。
    /// environment=0 走 production；其他走 SandBox。
    /// </summary>
    public static string BuildMessagesIniUrl(int environment)
    {
        // Environment.TickCount is appended as "r" so each request URL differs. It can be negative
        // after about 24.9 days of uptime.
        return $"{ResolveBaseUrl(environment)}service.asmx/GetMessagesEx_T9?r={Environment.TickCount}";
    }

    /// <summary>
    /// GameInfo.ini URL（含 service/region query 參數）。
    /// </summary>
    public static string BuildGameInfoIniUrl(string serviceCode, string serviceRegion, int environment)
    {
        // serviceCode and serviceRegion are inserted without escaping. Values containing "&" or
        // "=" would alter the query.
        return $"{ResolveBaseUrl(environment)}GameInfo/GameInfo.ini?service={serviceCode}&region={serviceRegion}&r={Environment.TickCount}";
    }

    /// <summary>
    /// GameInfo.ini URL（另附帶 cv/hash/arch query 參數）。
    /// </summary>
    public static string BuildGameInfoIniUrl(string serviceCode, string serviceRegion, int environment, string cv, string hash, string arch)
    {
        return AppendRuntimeConfig(BuildGameInfoIniUrl(serviceCode, serviceRegion, environment), cv, hash, arch);
    }

    /// <summary>
    /// install.report URL（後端通知遊戲啟動成功/失敗）。
    /// </summary>
    public static string BuildReportInstalledUrl(string sn, string result, int environment)
    {
        return $"{ResolveBaseUrl(environment)}install.report?sn={sn}&rtn_str={result}&r={Environment.TickCount}";
    }

    /// <summary>
    /// login_otp.php URL。
    /// </summary>
    public static string BuildOtpUrl(
        string sn,
        string webToken,
        string secretCode,
        string ppppp,
        string serviceCode,
        string serviceRegion,
        string serviceAccount,
        string createTime,
        int environment,
        string cv,
        string hash,
        string arch)
    {
        // sn, webToken, secretCode and the other values are inserted raw. Only cv, hash and arch
        // are escaped, later in AppendRuntimeConfig.
        var url = $"{ResolveBaseUrl(environment)}login/login_otp.php?sn={sn}&a={webToken}&m={secretCode}&pppp={ppppp}" +
                  $"&service={serviceCode}&region={serviceRegion}&sa={serviceAccount}&ct={createTime}&r={Environment.TickCount}";
        return AppendRuntimeConfig(url, cv, hash, arch);
    }

    /// <summary>
    /// launchTicket 流程使用的 OTP URL（只由 base URL 與固定路徑組成）。
    /// </summary>
    public static string BuildOtpUrlFromLaunchTicket(string sn, string launchTicket, int environment, string cv, string hash, string arch)
    {
        return ResolveBaseUrl(environment) + "login/login_otp.php";
    }

    /// <summary>
    /// 環境判定：region 為 production 區碼 → 0（production）；其他 → 1（SandBox）。
    /// </summary>
    public static int ResolveEnvironment(string region)
    {
        // Only region "5" maps to production (0). Null, empty or any other region maps to sandbox
        // (1).
        return string.Equals(region, "5", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }

    public static string ResolveBaseUrl(int environment)
    {
        // DORROLIX_SERVICE_URL, where set, replaces the base address (a local service).
        var serviceUrl = Environment.GetEnvironmentVariable("DORROLIX_SERVICE_URL");
        if (!string.IsNullOrWhiteSpace(serviceUrl))
            return serviceUrl.TrimEnd('/') + "/";

        // Any value other than 0, including negative ones, selects the sandbox base URL.
        return environment == 0 ? BaseUrlProduction : BaseUrlSandbox;
    }

    /// <summary>
    /// GameInfo.ini 與 login_otp.php 查詢字串一致附帶 cv/hash/arch。
    /// </summary>
    private static string AppendRuntimeConfig(string url, string cv, string hash, string arch)
    {
        // The URL must already contain a query string, because the values are appended with "&". A
        // null value becomes an empty string, giving for example "&cv=&hash=&arch=".
        return $"{url}&cv={Uri.EscapeDataString(cv ?? string.Empty)}" +
               $"&hash={Uri.EscapeDataString(hash ?? string.Empty)}" +
               $"&arch={Uri.EscapeDataString(arch ?? string.Empty)}";
    }
}
