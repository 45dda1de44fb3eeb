using System.IO;

namespace DORROLIX.Shared.ScatterRemove;

public static partial class ScatterRemoveCore
{
    /// <summary>Deletes the folder now, retrying briefly while files are released.</summary>
    public static async Task<ScatterRemoveExitCode> DeleteDirectoryImmediateAsync(string installPath)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (!Directory.Exists(installPath))
                    return ScatterRemoveExitCode.Success;

                // Read-only files would make the recursive delete fail.
                foreach (var file in Directory.EnumerateFiles(installPath, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(installPath, true);
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 已刪除安裝資料夾：{installPath}");
                return ScatterRemoveExitCode.Success;
            }
            catch (Exception ex) when (attempt < 3)
            {
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 刪除失敗，重試：{ex.Message}");
                await Task.Delay(500).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 刪除安裝資料夾失敗：{installPath} | {ex.Message}");
                return ScatterRemoveExitCode.DeleteFailed;
            }
        }
    }
}
