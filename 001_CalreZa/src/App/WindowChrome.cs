/*
 * Sets Desktop Window Manager attributes on a WPF window: a rounded-corner preference and a
 * caption color. Both calls need the native handle and return silently if it does not exist yet.
 * They also ignore DWM's result code and swallow exceptions, so on systems lacking an attribute
 * nothing happens.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace App
{
    internal static class WindowChrome
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, uint attribute, ref uint value, uint size);

        private enum WindowCornerPreference : uint
        {
            Default = 0u,
            DoNotRound = 1u,
            Round = 2u,
            RoundSmall = 3u,
        }

        private const uint CornerPreferenceAttribute = 33u;

        private const uint CaptionColorAttribute = 35u;

        private static uint ToColorRef(byte red, byte green, byte blue)
        {
            // Packs a COLORREF with red in the low byte, so R=0x12, G=0x34, B=0x56 gives
            // 0x00563412. Alpha is dropped.
            return red | ((uint)green << 8) | ((uint)blue << 16);
        }

        public static void ApplyRoundedCorners(Window window)
        {
            try
            {
                WindowInteropHelper helper = new WindowInteropHelper(window);
                if (helper.Handle == System.IntPtr.Zero)
                {
                    return;
                }

                uint preference = (uint)WindowCornerPreference.Round;
                // The size argument is 4, the byte size of the uint passed by reference.
                DwmSetWindowAttribute(helper.Handle, CornerPreferenceAttribute, ref preference, 4u);
            }
            catch
            {
            }
        }

        public static void SetCaptionColor(Window window, Color color)
        {
            try
            {
                WindowInteropHelper helper = new WindowInteropHelper(window);
                if (helper.Handle == System.IntPtr.Zero)
                {
                    return;
                }

                uint colorRef = ToColorRef(color.R, color.G, color.B);
                DwmSetWindowAttribute(helper.Handle, CaptionColorAttribute, ref colorRef, 4u);
            }
            catch
            {
            }
        }
    }
}
