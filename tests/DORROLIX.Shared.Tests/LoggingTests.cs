/*
 * Covers two logging rules. The scheme sanitizer masks only sensitive query values, and it drops
 * empty pairs. A logging session writes sanitized command-line arguments, shortens long runs of
 * text to a `[blob]` marker, and deletes log files with an old stamp. The second test depends on
 * `AppLogger.Configure` being called first, because that sets the log folder and the name written
 * into each line.
 */
using DORROLIX.Shared.Logging;
using Xunit;

namespace DORROLIX.Shared.Tests;

public class LoggingTests
{
    [Fact]
    public void SchemeSanitizerMasksSensitiveKeysOnly()
    {
        // The empty pair made by && is dropped, and the key AccessToken is matched whatever its
        // case, while x and region keep their values.
        var masked = SchemeLogSanitizer.Sanitize("run brivolio://start?x=1&AccessToken=abc&&email=a@b&region=TW");
        Assert.Equal("run brivolio://start?x=1&AccessToken=***&email=***&region=TW", masked);
        Assert.Equal("brivolio://start?accesstoken=***&x=1", SchemeLogSanitizer.SanitizeSchemeUri("brivolio://start?accesstoken=abc&x=1"));
        // Only the brivolio scheme is sanitized, so other links pass through unchanged.
        Assert.Equal("other://start?accesstoken=abc", SchemeLogSanitizer.SanitizeSchemeUri("other://start?accesstoken=abc"));
    }

    [Fact]
    public void SessionWritesSanitizedLinesAndDropsExpiredLogs()
    {
        AppLogger.Configure("SharedTests");
        var dir = AppLogger.GetLogDirectoryPath();
        // Deleting the folder first makes the write below create exactly one file.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        AppLogger.Write("first");
        // A file of the same name stamped long ago, as an old session left it.
        var today = Path.GetFileName(Assert.Single(Directory.GetFiles(dir)));
        // The test relies on the log name starting with an eight-character stamp, and swaps only
        // that stamp for an older one.
        var stale = Path.Combine(dir, "20000101" + today[8..]);
        File.Move(Path.Combine(dir, today), stale);
        var blob = new string('A', 300);

        // Starting the session removes the expired file and logs the arguments with authcode
        // masked.
        AppLogger.InitializeSession(new[] { "brivolio://start?a=1&authcode=SECRET" });
        AppLogger.Write("payload " + blob, new LogOptions { Category = "Cat" });

        Assert.False(File.Exists(stale));
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(dir)));
        Assert.Contains("authcode=***", log);
        Assert.DoesNotContain("SECRET", log);
        // The 300-character run is replaced by the marker, and the words before it are kept.
        Assert.Contains("payload [blob]", log);
        Assert.DoesNotContain(blob, log);
        Assert.Contains("SharedTests", log);
    }
}
