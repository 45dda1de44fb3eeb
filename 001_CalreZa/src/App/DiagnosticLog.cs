/*
 * Writes optional diagnostic lines through Logger, switched on once by Initialize, which checks
 * for a marker file in the application base directory. Log builds a line from the thread id,
 * apartment state, whether a synchronization context is present, process bitness, pointer width
 * and tick count. LogWindowPosition adds a window's bounds, the work area, the virtual screen and
 * the saved centre location, then passes the result to Log as its detail. Every method swallows
 * its own exceptions, so a diagnostic failure never reaches the caller.
 */
using System.IO;
using System.Threading;
using System.Windows;
using Core;
using CalreZa.Models;
using Localization;

namespace App;

/// <summary>
/// 選用的診斷紀錄：僅在程式目錄存在啟用標記檔時寫入執行緒與視窗位置資訊。
/// </summary>
internal static class DiagnosticLog
{
    /// <summary>
    /// Stays false until Initialize runs, so Log calls made before that write nothing.
    /// </summary>
    private static bool enabled;

    internal static bool IsEnabled => enabled;

    internal static void Initialize()
    {
        try
        {
            // The marker file name comes from the string table. Any exception while checking
            // leaves logging off rather than propagating.
            enabled = File.Exists(Path.Combine(AppContext.BaseDirectory, StringTable.LocalizedText117()));
        }
        catch
        {
            enabled = false;
        }
    }

    internal static void Log(string name, string? detail = null)
    {
        try
        {
            if (!enabled)
            {
                return;
            }

            int threadId = Thread.CurrentThread.ManagedThreadId;
            string apartment = Thread.CurrentThread.GetApartmentState().ToString();
            // Only the presence of a synchronization context is recorded, not its type.
            string syncContext = SynchronizationContext.Current != null
                ? StringTable.LocalizedText119()
                : StringTable.LocalizedText118();
            string message = StringTable.LocalizedText120() + name
                + StringTable.LocalizedText121() + threadId
                + StringTable.LocalizedText122() + apartment
                + StringTable.LocalizedText6() + syncContext
                + StringTable.LocalizedText123() + Environment.Is64BitProcess
                + StringTable.LocalizedText124() + (IntPtr.Size * 8)
                + StringTable.LocalizedText125() + Environment.TickCount64;
            // Detail is appended only when it has visible characters. Null or whitespace leaves
            // the base line unchanged.
            if (!string.IsNullOrWhiteSpace(detail))
            {
                message = message + StringTable.LocalizedText6() + detail;
            }

            Logger.Log(message, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The whole message is built whatever the flag says. The enabled check happens inside Log,
    /// which drops the message when logging is off.
    /// </summary>
    internal static void LogWindowPosition(string name, Window window, string? productId = null)
    {
        try
        {
            Rect workArea = SystemParameters.WorkArea;
            // ActualWidth and ActualHeight stay 0 until layout has run, so the requested Width and
            // Height are used instead. For an auto-sized WPF window these are NaN.
            double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            Rect bounds = new Rect(window.Left, window.Top, width, height);
            // True when any part of the window rectangle overlaps the work area reported by
            // SystemParameters.
            bool intersectsWorkArea = workArea.IntersectsWith(bounds);
            double virtualLeft = SystemParameters.VirtualScreenLeft;
            double virtualTop = SystemParameters.VirtualScreenTop;
            double virtualWidth = SystemParameters.VirtualScreenWidth;
            double virtualHeight = SystemParameters.VirtualScreenHeight;

            string saved = StringTable.LocalizedText18();
            // Saved centre coordinates are appended only when window settings have been loaded.
            // Otherwise the string-table default is used.
            if (AppState.WindowSettings != null)
            {
                FormBaseSetting setting = AppState.WindowSettings;
                saved = StringTable.LocalizedText126() + setting.XCenterLoc
                    + StringTable.LocalizedText127() + setting.YCenterLoc
                    + StringTable.LocalizedText69();
            }

            string fmt = StringTable.LocalizedText129();
            string message = StringTable.LocalizedText128() + window.Left.ToString(fmt)
                + StringTable.LocalizedText130() + window.Top.ToString(fmt)
                + StringTable.LocalizedText131() + width.ToString(fmt)
                + StringTable.LocalizedText132() + height.ToString(fmt)
                + StringTable.LocalizedText6()
                + StringTable.LocalizedText133() + workArea.Left.ToString(fmt)
                + StringTable.LocalizedText127() + workArea.Top.ToString(fmt)
                + StringTable.LocalizedText134() + workArea.Right.ToString(fmt)
                + StringTable.LocalizedText127() + workArea.Bottom.ToString(fmt)
                + StringTable.LocalizedText135()
                + StringTable.LocalizedText136() + virtualLeft.ToString(fmt)
                + StringTable.LocalizedText127() + virtualTop.ToString(fmt)
                + StringTable.LocalizedText135() + virtualWidth.ToString(fmt)
                + StringTable.LocalizedText132() + virtualHeight.ToString(fmt)
                + StringTable.LocalizedText137() + intersectsWorkArea
                + saved;
            if (!string.IsNullOrWhiteSpace(productId))
            {
                // When a product id is given, it is placed before the rest of the message so lines
                // for different products can be told apart.
                message = productId + StringTable.LocalizedText6() + message;
            }

            Log(name, message);
        }
        catch
        {
        }
    }
}
