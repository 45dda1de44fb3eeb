/*
 * Hands out one shared ConfigManager, created with the class, as IDownloadNotifier.
 */
using Bootstrap;

namespace Core
{
    internal static class ConfigProvider
    {
        public static IDownloadNotifier GetInstance() => instance;

        private static readonly IDownloadNotifier instance = new ConfigManager();
    }
}
