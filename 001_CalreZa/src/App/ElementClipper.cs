/*
 * Clips an element to a rounded rectangle the size of its current render size. The clip is removed
 * instead when the radius is not a positive finite number, the size is too small, or building the
 * clip throws. The rectangle is fixed at call time, so a resized element keeps its old clip until
 * this method runs again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App
{
    internal static class ElementClipper
    {
        private const double MinimumClipSize = 8d;

        internal static void ApplyClip(Border border, double cornerRadius) =>
            ApplyClip((FrameworkElement)border, cornerRadius);

        internal static void ApplyClip(FrameworkElement element, double cornerRadius)
        {
            if (element == null)
                return;

            if (cornerRadius <= 0 || double.IsNaN(cornerRadius) || double.IsInfinity(cornerRadius))
            {
                element.Clip = null;
                return;
            }

            try
            {
                double width = element.RenderSize.Width;
                double height = element.RenderSize.Height;

                if (width < MinimumClipSize || height < MinimumClipSize)
                {
                    // 備援：改讀 ActualWidth / ActualHeight
                    width = element.ActualWidth;
                    height = element.ActualHeight;
                }

                // 尺寸 OK 才建立 Clip
                if (width < MinimumClipSize || height < MinimumClipSize)
                {
                    element.Clip = null;
                    return;
                }

                var geo = new RectangleGeometry(new Rect(0, 0, width, height), cornerRadius, cornerRadius);
                // Freezing makes the geometry unchangeable, so WPF does not track it for changes
                // and it can be shared.
                geo.Freeze();
                element.Clip = geo;
            }
            catch
            {
                element.Clip = null;
            }
        }
    }
}
