using CalreZa.Utility;

namespace Core
{
    internal static class AppPath
    {
        /// <summary>
        /// The user's Downloads folder, the fallback when a path box is empty.
        /// </summary>
        public static string DownloadPath => KnownFolders.GetPath(Utilities.KnownFolder.Downloads);
    }
}
