using System.IO;
using System.Threading;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>
/// Detects a running download session for a product through a named mutex.
/// </summary>
public static class ScatterDownloadSessionLock
{
    public static bool IsActiveForProduct(string? productId)
    {
        if (string.IsNullOrWhiteSpace(productId))
            return false;

        var lockName = BuildLockName(productId);
        try
        {
            // The Global\ prefix makes the mutex visible across sessions.
            using var mutex = new Mutex(false, lockName);
            // If the mutex is free we briefly take and release it; failing to take it at once
            // means a download holds it. A mutex left by a crashed downloader is taken too.
            bool taken;
            try
            {
                taken = mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                taken = true;
            }

            if (taken)
            {
                mutex.ReleaseMutex();
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string BuildLockName(string productId)
    {
        var safe = productId.Trim();
        // Only file-name-invalid characters are replaced, so names match only if the downloader
        // builds them the same way.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(c, '_');
        }

        return @"Global\DORROLIX_ScatterDL_Lock_" + safe;
    }
}
