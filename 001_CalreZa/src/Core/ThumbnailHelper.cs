/*
 * Picks a thumbnail width for a bitmap, then returns the original image or the result of scaling
 * it to that width.
 */
namespace Core;

internal static class ThumbnailHelper
{
	public const int MinScaledWidth = 28;

	public const int MaxScaledWidth = 40;

	public static int GetScaledWidth(global::System.Windows.Media.Imaging.BitmapSource source, bool scaleDown, int threshold = 80)
	{
		int pixelWidth = source.PixelWidth;
		if (!scaleDown)
		{
			return pixelWidth;
		}
		if (pixelWidth > threshold)
		{
			// Integer quarter width, clamped: 120 px gives 30, 200 px gives 40, 100 px gives 28.
			return global::System.Math.Clamp(pixelWidth / 4, MinScaledWidth, MaxScaledWidth);
		}
		return pixelWidth;
	}

	public static global::System.Windows.Media.Imaging.BitmapSource GetThumbnail(global::System.Windows.Media.Imaging.BitmapImage image, bool scaleDown)
	{
		int scaledWidth = GetScaledWidth(image, scaleDown);
		// If the width is not reduced (scaleDown false, or width at most 80), the image is
		// returned as is.
		if (scaledWidth >= image.PixelWidth)
		{
			return image;
		}
		return global::App.ImageScaler.ScaleToWidth(image, scaledWidth);
	}
}
