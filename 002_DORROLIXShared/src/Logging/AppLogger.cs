using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Attributes;

namespace DORROLIX.Shared.Logging;
/// <summary>
/// 소속 프로젝트별 일자 로그.
/// 호출부는 모두 <c>AppLogger.Write</c> 하나로 통일한다. <see cref="LogOptions.Category"/>로 구분.
/// </summary>
public static class AppLogger
{
    private static string? _projectLogName;
    private static readonly object Sync = new();
    private static string? _sessionId;
    private static int _sessionStarted;

    /// <summary>단일 로그 파일 크기 상한(9MB). 초과 시 접미 파일 생성.</summary>
    private const long LogFileMaxBytes = 9L * 1024 * 1024;
    private const int LogRetentionDays = 14;

    /// <summary>프로세스 시작 시 호출.</summary>
    public static void Configure(string projectLogName)
    {
        if (string.IsNullOrWhiteSpace(projectLogName))
            throw new ArgumentException(ResourceStrings.bK(), ResourceStrings.bk());

        _projectLogName = projectLogName.Trim();
    }

    public static string GetLogDirectoryPath() => LogPathResolver.GetLogDirectoryPath();

    public static void EnsureDirectory()
    {
        LogPathResolver.EnsureDirectory();
    }

    /// <summary>프로세스 시작 직후 1회. 세션 ID·실행 환경·인자 스냅샷을 기록한다.</summary>
    public static void InitializeSession(
        string[]? launchArgs,
        Action? afterSessionHeader = null)
    {
        // Only the first caller gets past this check, even across threads. Later calls do nothing
        // and do not repeat the header or the retention pass.
        if (Interlocked.CompareExchange(ref _sessionStarted, 1, 0) != 0) return;
        EnsureConfigured();
        // The session ID is set before any header line, so every line written after this point
        // carries it.
        _sessionId = Guid.NewGuid().ToString(ResourceStrings.bL());
        try
        {
            EnsureDirectory();
            // Old logs are removed once per session, before the first line of this session is
            // written.
            DeleteLogsOlderThan(LogRetentionDays);
        }
        catch
        {
            /* ignore */
        }
        try
        {
            var self = Assembly.GetEntryAssembly()
                       ?? Assembly.GetExecutingAssembly();
            var appVersion = self.GetName()
                                 .Version?
                                 .ToString() ?? ResourceStrings.bl();
            var osDesc = RuntimeInformation.OSDescription;
            var osArch = RuntimeInformation.OSArchitecture;
            var framework = RuntimeInformation.FrameworkDescription;
            var processId = Environment.ProcessId;
            var argsSnap = FormatLaunchArgsForLog(launchArgs);

            var header = $"{ResourceStrings.bM()}{_sessionId}{ResourceStrings.bm()}{_projectLogName}"
                         + $"{ResourceStrings.bN()}{appVersion}{ResourceStrings.bn()}{processId}"
                         + $"{ResourceStrings.bO()}{framework}{ResourceStrings.bo()}{osDesc}"
                         + $"{ResourceStrings.bP()}{osArch}{ResourceStrings.bp()}{AppContext.BaseDirectory}";
            // The header skips redaction and is only length-limited, to 16000 characters by Write.
            Write(header, new LogOptions
            {
                SkipRedaction = true
            });
            var argsLine = VerboseLogGate.IsEnabled
                    ? ResourceStrings.bq() + argsSnap
                    : ResourceStrings.bQ() + argsSnap;
            Write(argsLine, new LogOptions
            {
                SkipRedaction = true
            });
            afterSessionHeader?.Invoke();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>스택 트레이스 및 내부 예외 체인을 포함한 로그용 단일 문자열.</summary>
    public static string FormatException(string context, Exception? ex)
    {
        if (ex == null) return context + ResourceStrings.bR();
        var sb = new StringBuilder();
        sb.Append(context)
          .Append(ResourceStrings.br())
          .Append(ex.GetType().FullName)
          .Append(ResourceStrings.bS())
          .Append(ex.Message);
        if (!string.IsNullOrEmpty(ex.StackTrace))
            sb.AppendLine().Append(ex.StackTrace);
        var cur = ex.InnerException;
        while (cur != null)
        {
            sb.AppendLine(ResourceStrings.bs())
              .Append(cur.GetType().FullName)
              .Append(ResourceStrings.bS())
              .Append(cur.Message);
            cur = cur.InnerException;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Throws if Configure has not been called. Write errors after that are swallowed, so logging
    /// never throws at the caller.
    /// </summary>
    public static void Write(string message, LogOptions? options = null)
    {
        var o = options ?? new LogOptions();
        EnsureConfigured();
        var body = o.SkipRedaction ? LogTextTruncator.Truncate(message) : LogTextTruncator.SanitizeLogText(message);
        if (!string.IsNullOrEmpty(o.Category))
            body = ResourceStrings.BX() + o.Category + ResourceStrings.bb() + body;

        // The target path is chosen outside the lock, so two threads near the size limit can
        // append to the same file and push it past 9MB.
        var path = GetLogPathForInvocation();
        try
        {
            lock (Sync)
            {
                EnsureDirectory();
                using var sw = new StreamWriter(path, append: true, Encoding.UTF8);
                var ts = !string.IsNullOrEmpty(_sessionId)
                    ? ResourceStrings.BX() + DateTime.Now.ToString(ResourceStrings.bT()) + ResourceStrings.bt() + _sessionId + ResourceStrings.bU()
                    : ResourceStrings.BX() + DateTime.Now.ToString(ResourceStrings.bT()) + ResourceStrings.bU();
                sw.WriteLine(ts + ResourceStrings.K() + body);
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private static void EnsureConfigured()
    {
        if (string.IsNullOrEmpty(_projectLogName))
            throw new InvalidOperationException(ResourceStrings.bu());
    }

    /// <summary>현재 쓰기 대상 파일. 같은 날 9MB 상한 초과 시 번호 접미 파일로 필요할 때만 경로 변경.</summary>
    private static string GetLogPathForInvocation()
    {
        var dir = GetLogDirectoryPath();
        // The file name begins with the date, so a new file starts each day. The retention pass
        // reads the first eight characters as a date.
        var stem = DateTime.Now.ToString(ResourceStrings.r()) + ResourceStrings.bV() + _projectLogName;
        var primary = Path.Combine(dir, stem + ResourceStrings.bv());
        if (!File.Exists(primary))
            return primary;
        try
        {
            // If the size cannot be read, the current candidate is used rather than skipping ahead
            // to another file.
            if (new FileInfo(primary).Length < LogFileMaxBytes)
                return primary;
        }
        catch
        {
            return primary;
        }

        // Numbered files run 1 through 98. When all of them are full, writing goes back to the
        // primary file, which then grows past the limit.
        for (var n = 1; n < 99; n++)
        {
            var alt = Path.Combine(dir, stem + ResourceStrings.bV() + n.ToString(ResourceStrings.bW()) + ResourceStrings.bv());
            if (!File.Exists(alt))
                return alt;
            try
            {
                if (new FileInfo(alt).Length < LogFileMaxBytes)
                    return alt;
            }
            catch
            {
                return alt;
            }
        }

        return primary;
    }

    private static void DeleteLogsOlderThan(int days)
    {
        try
        {
            var dir = GetLogDirectoryPath();
            if (!Directory.Exists(dir))
                return;
            // The cutoff is midnight 14 days back, so files stamped with that day or later are
            // kept. For example, on the 20th, files from the 6th are kept.
            var cutoff = DateTime.Now.Date.AddDays(-days);
            foreach (var file in Directory.GetFiles(dir, ResourceStrings.bw(), SearchOption.TopDirectoryOnly))
            {
                var baseName = Path.GetFileNameWithoutExtension(file);
                // Files whose names do not start with eight digits that make a real date are left
                // alone.
                if (baseName.Length < 8 || !int.TryParse(baseName.AsSpan(0, 8), out var stamp))
                    continue;
                // The stamp is split as yyyyMMdd: 20240315 gives year 2024, month 3, day 15.
                var y = stamp / 10000;
                var m = stamp / 100 % 100;
                var d = stamp % 100;
                DateTime stampedDay;
                try
                {
                    stampedDay = new DateTime(y, m, d);
                }
                catch
                {
                    continue;
                }

                if (stampedDay >= cutoff)
                    continue;
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    /* Intentionally suppressed. */
                }
            }
        }
        catch
        {
            /* Intentionally suppressed. */
        }
    }

    /// <summary>실행 인자 스냅샷. 인자별 민감 값 정리 후 길이를 제한한다.</summary>
    private static string FormatLaunchArgsForLog(string[]? args)
    {
        if (args == null || args.Length == 0)
            return ResourceStrings.bX();
        try
        {
            bool verbose = VerboseLogGate.IsEnabled;
            // Each argument is sanitized before joining, then the whole snapshot is cut to 2000
            // characters.
            var snapshot = string.Join(ResourceStrings.bS(), args.Select(a => GameUriScrubber.SanitizeLogInput(a, verbose)));
            return LogTextTruncator.Truncate(snapshot, 2000);
        }
        catch
        {
            return ResourceStrings.bx();
        }
    }
}

/// <summary><c>Category</c> — 메시지 앞에 태그로 붙는다. <c>SkipRedaction</c> — 정리 없이 길이만 제한.</summary>
public sealed class LogOptions
{
    public bool SkipRedaction { get; init; }

    public string? Category { get; init; }
}
