/*
 * Carries the init-only settings that ExecuteAsync reads: the manifest, the ids it must match, how
 * the folder is deleted, and which pre-removal checks to skip.
 */
namespace DORROLIX.Shared.ScatterRemove;

/// <summary>Scatter 移除執行選項（遊戲啟動器內嵌呼叫）。</summary>
public sealed class ScatterRemoveOptions
{
    public ScatterRemoveManifest Manifest { get; init; } = new();
    public bool Quiet { get; init; }
    public string? CommandLineProductId { get; init; }
    public string? ExpectedProductId { get; init; }
    public string? EmbeddedExeDirectory { get; init; }
    public ScatterRemoveDeleteMode DeleteMode { get; init; }
    public bool NotifyDownloaderPipe { get; init; }
    public bool SkipDownloadLockCheck { get; init; }
    public bool SkipRunningGameCheck { get; init; }
}
