/*
 * Init-only settings for one removal run: the manifest (a new instance by default), a quiet flag,
 * product IDs, the executable's directory, the delete mode, pipe notification, and switches that
 * skip the download-lock and running-game checks.
 */
namespace DORROLIX.Shared.ScatterRemove
{
    public sealed class ScatterRemoveOptions
    {
        public ScatterRemoveManifest Manifest { get; init; } = new ScatterRemoveManifest();

        public bool Quiet { get; init; }

        public string? CommandLineProductId { get; init; }

        public string? ExpectedProductId { get; init; }

        public string? EmbeddedExeDirectory { get; init; }

        public ScatterRemoveDeleteMode DeleteMode { get; init; }

        public bool NotifyDownloaderPipe { get; init; }

        public bool SkipDownloadLockCheck { get; init; }

        public bool SkipRunningGameCheck { get; init; }
    }
}
