using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalreZa.Presentation.Controls;

/// <summary>
/// A game card's poster. The picture is fetched from its URL only when requested; a failed fetch
/// leaves the area empty and lets the next request try again.
/// </summary>
public class PosterImageHost : ContentControl
{
    private readonly Image image = new() { Stretch = Stretch.UniformToFill };
    private string? requestedUrl;

    public PosterImageHost()
    {
        ClipToBounds = true;
        Content = image;
    }

    /// <summary>True once a picture is shown or on its way.</summary>
    public bool HasImage => image.Source != null;

    /// <summary>Throws on a URL that is not absolute; the same URL twice is fetched once.</summary>
    public void RequestLoad(string url)
    {
        if (HasImage && string.Equals(url, requestedUrl, StringComparison.Ordinal))
            return;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(url, UriKind.Absolute);
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        void Drop()
        {
            if (ReferenceEquals(image.Source, bitmap))
                image.Source = null;
        }

        bitmap.DownloadFailed += (_, _) => Drop();
        bitmap.DecodeFailed += (_, _) => Drop();

        requestedUrl = url;
        image.Source = bitmap;
    }
}
