namespace CalreZa.Models
{
    /// <summary>
    /// Result of the application's own dialogs.
    /// </summary>
    public enum AppDialogResult
    {
        OK,
        Cancel,
        Abort
    }
}
