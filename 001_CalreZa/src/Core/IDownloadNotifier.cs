namespace Core
{
    /// <summary>
    /// The settings store that ConfigProvider hands out: Start reads the settings, Stop saves them,
    /// Notify marks a product's path as not set by hand and saves.
    /// </summary>
    internal interface IDownloadNotifier
    {
        void Start();

        void Stop();

        void Notify(string productID);
    }
}
