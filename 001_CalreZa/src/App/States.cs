using DORROLIX.Shared.ScatterRemove;

namespace App
{
    /// <summary>
    /// Outcome of a removal; ScatterUninstallFlow casts ScatterRemoveExitCode onto it, so the
    /// numbers line up with the remover's exit codes.
    /// </summary>
    public enum DownloadState
    {
        Finished = ScatterRemoveExitCode.Success,
        Queued = ScatterRemoveExitCode.Unsupported,
        // Cancelled by the user: a silent outcome.
        Running = ScatterRemoveExitCode.Cancelled,
        // The game runs: the flow shows the game-running warning.
        Paused = ScatterRemoveExitCode.BlockedByRunningGame,
        Failed = ScatterRemoveExitCode.DeleteFailed,
        Cancelled = ScatterRemoveExitCode.Error,
        // Removed and local state cleared; never a remover exit code.
        Idle = -1
    }

    /// <summary>
    /// Kind of a file row found by the verification scan: Low not in the torrent, Normal missing,
    /// High bad or unreadable.
    /// </summary>
    public enum ItemPriority
    {
        Low,
        Normal,
        High
    }

    /// <summary>
    /// Kind of an install plan: nothing to repair, cancelled or superseded, or damaged files listed.
    /// </summary>
    public enum ViewState
    {
        Unset,
        Pending,
        Done
    }

    /// <summary>
    /// Filter of the settings page mode list.
    /// </summary>
    public enum ScanState
    {
        Ready,
        Waiting,
        Active,
        Stopped
    }
}
