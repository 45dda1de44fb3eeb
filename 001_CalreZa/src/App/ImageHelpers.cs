using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App
{
    /// <summary>
    /// The images of the side menu, embedded in the assembly (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        public static byte[] OPEN => Read(nameof(OPEN));
        public static byte[] OPEN_LIGHT => Read(nameof(OPEN_LIGHT));
        public static byte[] MENU => Read(nameof(MENU));
        public static byte[] MENU_LIGHT => Read(nameof(MENU_LIGHT));
        public static byte[] SETTING => Read(nameof(SETTING));
        public static byte[] SETTING_LIGHT => Read(nameof(SETTING_LIGHT));

        private static byte[] Read(string name)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalreZa.Resources." + name + ".png")!;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    internal static class Helper
    {
        /// <summary>
        /// Decodes image bytes into a frozen BitmapImage.
        /// </summary>
        public static BitmapImage BitmapToIcon(byte[] image)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(image);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }

    internal static class ImageScaler
    {
        /// <summary>
        /// Scales the image to the given pixel width, keeping its aspect ratio.
        /// </summary>
        public static BitmapSource ScaleToWidth(BitmapSource image, int width)
        {
            double scale = (double)width / image.PixelWidth;
            var scaled = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            scaled.Freeze();
            return scaled;
        }
    }

    internal static class IconProvider
    {
        /// <summary>
        /// Loads an icon resource; with a pixel size, the frame closest to it (the largest when
        /// none is given).
        /// </summary>
        public static ImageSource Load(Uri uri, int? pixelSize)
        {
            BitmapDecoder decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            BitmapFrame frame = pixelSize is int size
                ? decoder.Frames.OrderBy(f => Math.Abs(f.PixelWidth - size)).First()
                : decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
            frame.Freeze();
            return frame;
        }

        public static ImageSource Load(BitmapSource source)
        {
            if (source.CanFreeze)
                source.Freeze();
            return source;
        }
    }

    internal static class FallbackIcons
    {
        /// <summary>
        /// A plain 16 by 16 icon in the accent colour, for when the icon resource cannot load.
        /// </summary>
        public static BitmapSource Create()
        {
            const int size = 16;
            byte[] pixels = new byte[size * size * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = 0;
                pixels[i + 1] = 131;
                pixels[i + 2] = 255;
                pixels[i + 3] = 255;
            }

            return BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
        }
    }
}
