/*
 * Deletes an install folder and everything in it synchronously, then wraps the outcome in an
 * already completed task; a folder that does not exist counts as success.
 */
using System.IO;

namespace DORROLIX.Shared.ScatterRemove;

public static partial class ScatterRemoveCore
{
    /// <summary>Deletes the folder now.</summary>
    public static Task<ScatterRemoveExitCode> DeleteDirectoryImmediateAsync(string installPath)
    {
        try
        {
            if (Directory.Exists(installPath))
            {
                Directory.Delete(installPath, true);
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 已刪除安裝資料夾：{installPath}");
            }
            return Task.FromResult(ScatterRemoveExitCode.Success);
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 刪除安裝資料夾失敗：{installPath} | {ex.Message}");
            // Any exception is logged with the path and returned as DeleteFailed rather than
            // thrown.
            return Task.FromResult(ScatterRemoveExitCode.DeleteFailed);
        }
    }
}
