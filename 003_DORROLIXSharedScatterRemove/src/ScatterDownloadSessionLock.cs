/*
 * Detects a running download by probing a named mutex. The probe builds a session-local name from
 * the product ID and tries to acquire it with a zero wait. If acquisition fails, another holder
 * owns the mutex, so the result is true. If it succeeds, the mutex is released immediately and the
 * result is false. Any exception, including an abandoned mutex, yields false.
 */
using System;
using System.IO;
using System.Threading;

namespace DORROLIX.Shared.ScatterRemove
{
    /// <summary>
    /// 下載流程持有之具名 Mutex：嘗試取得同名 Mutex 失敗時，即判斷該產物之下載仍在進行。
    /// </summary>
    public static class ScatterDownloadSessionLock
    {
        public static bool IsActiveForProduct(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
                return false;
            string name = BuildLocalMutexName(productId);
            try
            {
                // With initiallyOwned set to false, this opens the existing mutex or creates a new
                // one; disposing it only drops this handle.
                using var mutex = new Mutex(false, name);
                if (!mutex.WaitOne(0, false))
                    return true;
                // Releasing at once keeps the probe itself from holding the lock it is testing.
                mutex.ReleaseMutex();
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static string BuildLocalMutexName(string productId)
        {
            string trimmed = productId.Trim();
            foreach (char bad in Path.GetInvalidFileNameChars())
                trimmed = trimmed.Replace(bad, '_');
            // The "Local\" prefix scopes the name to the current session. Invalid file-name
            // characters in the ID were replaced with '_' above.
            return @"Local\CalvaNex_DlSession_" + trimmed;
        }
    }
}
