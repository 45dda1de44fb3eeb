namespace Core;

/// <summary>
/// Picks a display width for thumbnails; only images wider than the threshold are shrunk.
/// </summary>
internal static class ThumbnailHelper
{
	public const int MinScaledWidth = 28;

	public const int MaxScaledWidth = 40;

	public static int GetScaledWidth(global::System.Windows.Media.Imaging.BitmapSource source, bool scaleDown, int threshold = 80)
	{
		int textureHeight = source.PixelWidth;
		if (!scaleDown)
		{
			return textureHeight;
		}
		if (textureHeight > threshold)
		{
			// Quarter width kept within 28..40 px, e.g. 200 px gives 50, clamped to 40; 100 px
			// gives 25, raised to 28.
			return global::System.Math.Clamp(textureHeight / 4, 28, 40);
		}
		return textureHeight;
	}

	public static global::System.Windows.Media.Imaging.BitmapSource GetThumbnail(global::System.Windows.Media.Imaging.BitmapImage image, bool scaleDown)
	{
		int num = GetScaledWidth(image, scaleDown);
		// Skips rescaling when the computed width would not shrink the image.
		if (num >= image.PixelWidth)
		{
			return image;
		}
		return global::App.ImageScaler.ScaleToWidth(image, num);
	}
}
