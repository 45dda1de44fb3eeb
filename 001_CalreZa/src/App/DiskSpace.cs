/*
 * Reports free bytes on the drive holding a path and, optionally, on the drive holding a second
 * download path, without letting a slow or unresponsive drive stall the caller. Each public method
 * runs QueryFreeSpace on a thread-pool task and gives up after timeoutMs. The synchronous method
 * uses a blocking Wait, and the async one races a Task.Delay. A value of -1 means the size is
 * unknown: no drive matched, the drive was not ready, the query threw, or the wait ran out. The
 * single-path methods pass a null download path, so the scan stops as soon as the path's drive is
 * found.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace App
{
    internal static class DiskSpace
    {
        internal const int DefaultTimeoutMs = 4000;

        /// <summary>
        /// Blocks the calling thread for up to timeoutMs. On timeout the task is not cancelled and
        /// keeps running, but its result is dropped.
        /// </summary>
        internal static (long pathFreeBytes, long downloadDriveFreeBytes) GetFreeSpaceWithTimeout(string path, string downloadPath, int timeoutMs, out bool timedOut)
        {
            timedOut = false;
            System.Threading.Tasks.Task<System.ValueTuple<long, long>> query = System.Threading.Tasks.Task.Run<System.ValueTuple<long, long>>(delegate
            {
                return QueryFreeSpace(path, downloadPath);
            });
            if (!query.Wait(timeoutMs))
            {
                timedOut = true;
                return (pathFreeBytes: -1L, downloadDriveFreeBytes: -1L);
            }

            return query.Result;
        }

        internal static async System.Threading.Tasks.Task<(long pathFreeBytes, long downloadDriveFreeBytes, bool timedOut)> GetFreeSpaceAsync(string path, string downloadPath, int timeoutMs)
        {
            System.Threading.Tasks.Task<System.ValueTuple<long, long>> query = System.Threading.Tasks.Task.Run<System.ValueTuple<long, long>>(delegate
            {
                return QueryFreeSpace(path, downloadPath);
            });
            // Task.Delay wins the race when the query is still running after timeoutMs. Only that
            // case sets timedOut, so callers can tell a slow drive from a query that failed.
            if (await System.Threading.Tasks.Task.WhenAny(query, System.Threading.Tasks.Task.Delay(timeoutMs)).ConfigureAwait(false) != query)
            {
                return (pathFreeBytes: -1L, downloadDriveFreeBytes: -1L, timedOut: true);
            }

            try
            {
                var (pathFreeBytes, downloadDriveFreeBytes) = await query.ConfigureAwait(false);
                return (pathFreeBytes, downloadDriveFreeBytes, timedOut: false);
            }
            catch
            {
                return (pathFreeBytes: -1L, downloadDriveFreeBytes: -1L, timedOut: false);
            }
        }

        internal static long GetFreeSpace(string path, int timeoutMs, out bool timedOut)
        {
            return GetFreeSpaceWithTimeout(path, null, timeoutMs, out timedOut).pathFreeBytes;
        }

        internal static async System.Threading.Tasks.Task<(long pathFreeBytes, bool timedOut)> GetFreeSpaceTimedAsync(string path, int timeoutMs)
        {
            var (pathFreeBytes, _, timedOut) = await GetFreeSpaceAsync(path, null, timeoutMs).ConfigureAwait(false);
            return (pathFreeBytes, timedOut);
        }

        private static (long pathFreeBytes, long downloadDriveFreeBytes) QueryFreeSpace(string path, string downloadPath)
        {
            long pathFree = -1L;
            long downloadFree = -1L;
            bool hasDownloadPath = !string.IsNullOrWhiteSpace(downloadPath);
            try
            {
                // Drives are sorted by name length, longest first. A path such as D:\Mount\Data\x
                // therefore meets a mount named D:\Mount\ before it meets D:\. Prefix matching
                // ignores case, and an exception on one drive only skips that drive.
                foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives().OrderByDescending(d => d.Name.Length))
                {
                    try
                    {
                        // Only the first matching drive is used, since pathFree stops being
                        // negative once set to a ready drive's value; the longest mount comes first.
                        if (pathFree < 0L && !string.IsNullOrWhiteSpace(path) && path.StartsWith(drive.Name, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // A drive that is not ready leaves the value at -1, so a shorter
                            // matching drive later in the list can still supply a figure.
                            pathFree = ((!drive.IsReady) ? (-1L) : drive.TotalFreeSpace);
                        }

                        if (downloadFree < 0L && hasDownloadPath && downloadPath.StartsWith(drive.Name, System.StringComparison.OrdinalIgnoreCase))
                        {
                            downloadFree = ((!drive.IsReady) ? (-1L) : drive.TotalFreeSpace);
                        }

                        // Without a download path, the scan stops once the path's drive is found.
                        // With one, it runs until both drives are found or the drives run out.
                        if (hasDownloadPath ? (pathFree >= 0L && downloadFree >= 0L) : (pathFree >= 0L))
                        {
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                return (pathFreeBytes: -1L, downloadDriveFreeBytes: -1L);
            }

            return (pathFreeBytes: pathFree, downloadDriveFreeBytes: downloadFree);
        }
    }
}
