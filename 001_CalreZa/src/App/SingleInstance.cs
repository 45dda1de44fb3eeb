/*
 * Keeps at most one named system-wide mutex per process to tell whether an instance under a given
 * name is running. TryAcquire drops any mutex already held, then claims the new one and keeps it,
 * with its name, in static fields until Release. IsRunning only probes and gives the mutex back at
 * once.
 */
using System.IO;
using System.Threading;
using Localization;

namespace App
{
    internal static class SingleInstance
    {
        private static Mutex heldMutex;

        private static string heldName;

        public static bool TryAcquire(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // Releasing first means acquiring a second name drops the first, even when the new
            // name turns out to be taken.
            Release();
            string mutexName = BuildMutexName(name);
            Mutex mutex = new Mutex(false, mutexName);
            // A zero timeout makes this a non-blocking probe; another process owning the mutex
            // yields false at once. A mutex left by a crashed owner is taken over.
            if (!TryTake(mutex))
            {
                mutex.Dispose();
                return false;
            }

            heldMutex = mutex;
            heldName = name;
            return true;
        }

        public static void Release()
        {
            if (heldMutex == null)
            {
                return;
            }

            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex. That is
                // ignored, so the handle is still disposed and the fields are cleared.
                heldMutex.ReleaseMutex();
            }
            catch
            {
            }

            try
            {
                heldMutex.Dispose();
            }
            catch
            {
            }

            heldMutex = null;
            heldName = null;
        }

        public static void ReleaseIfOwned(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || heldName == null)
            {
                return;
            }

            // Only the name passed to the last successful TryAcquire releases. Any other name is a
            // no-op.
            if (!string.Equals(heldName, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Release();
        }

        public static bool IsRunning(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string mutexName = BuildMutexName(name);
            try
            {
                Mutex mutex = new Mutex(false, mutexName);
                // If the probe succeeds, no other owner holds the mutex, so it is released at
                // once. A thread that already holds this mutex also succeeds here, because mutex
                // ownership is recursive.
                if (TryTake(mutex))
                {
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                    return false;
                }

                mutex.Dispose();
                return true;
            }
            catch
            {
                // Errors such as being denied access to an existing mutex report not running.
                return false;
            }
        }

        /// <summary>
        /// Waits without blocking; a mutex left by a crashed owner is free, and the wait took it.
        /// </summary>
        private static bool TryTake(Mutex mutex)
        {
            try
            {
                return mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        private static string BuildMutexName(string name)
        {
            // Example: " My:App " becomes "My_App" before the prefix is added. Replacing '\' also
            // keeps the caller's part from naming a kernel namespace such as Global\.
            string result = name.Trim();
            foreach (char invalid in System.IO.Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalid, '_');
            }

            return StringTable.LocalizedText94() + result;
        }
    }
}
