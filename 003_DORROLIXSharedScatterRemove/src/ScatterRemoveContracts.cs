namespace DORROLIX.Shared.ScatterRemove;

/// <summary>How the remover deletes itself once its work is done.</summary>
public enum ScatterRemoveDeleteMode
{
    /// <summary>Delete in place.</summary>
    Immediate,

    /// <summary>Delete the remover later, after this process has exited.</summary>
    DelayedSelfDelete
}

/// <summary>Exit codes reported by the remover.</summary>
public enum ScatterRemoveExitCode
{
    /// <summary>The removal completed.</summary>
    Success = 0,

    /// <summary>Unsupported usage.</summary>
    Unsupported = 1,

    /// <summary>The user cancelled.</summary>
    Cancelled = 2,

    /// <summary>Refused to run while the game was still in use.</summary>
    BlockedByRunningGame = 3,

    /// <summary>A deletion step failed.</summary>
    DeleteFailed = 4,

    /// <summary>General failure.</summary>
    Error = 5,

    /// <summary>The install path is in use by an active download.</summary>
    BlockedByActiveDownload = 6,

    /// <summary>The recorded manifest and the files under the install root do not match.</summary>
    ManifestMismatch = 7
}

/// <summary>
/// What first caused the remover to refuse a removal.
/// </summary>
public enum RunningGameBlockReason
{
    /// <summary>No block.</summary>
    None = 0,

    /// <summary>The install’s main game executable is running.</summary>
    MainExe = 1,

    /// <summary>A running process image is under the install root.</summary>
    UnderInstallPath = 2,

    /// <summary>A file-lock probe flagged a path inside the install tree.</summary>
    RestartManager = 3
}
