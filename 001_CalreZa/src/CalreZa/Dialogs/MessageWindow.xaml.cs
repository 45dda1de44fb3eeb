/*
 * Modal message dialog with an OK button and an optional Cancel button; the caller reads the
 * user's choice from Result after ShowDialog returns. On Windows 11 it keeps native rounded
 * corners, while older systems get a transparent window with a clipped border. When loaded, it
 * centres itself on the saved window centre.
 */
using CalreZa.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Core;

namespace CalreZa.Dialogs
{
    /// <summary>
    /// MessageWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MessageWindow : Window
    {
        private const double WindowRadius = 10.0;
        /// <summary>
        /// Starts as Cancel, so closing the window any way other than OK reports Cancel.
        /// </summary>
        public AppDialogResult Result { get; private set; } = AppDialogResult.Cancel;

        public MessageWindow(string message, string title, bool withCancel)
        {
            // Set before InitializeComponent, since WPF does not allow changing transparency after
            // the window is shown.
            AllowsTransparency = !global::App.WindowsVersion.IsWindows11OrNewer();
            InitializeComponent();
            if (global::App.WindowsVersion.IsWindows11OrNewer())
            {
                // Windows 保持原生
                this.Background = (System.Windows.Media.Brush)this.FindResource("WinBgBrush");
            }
            else
            {
                // 透明背景 + 圓角
                this.Background = Brushes.Transparent;
                MessageBorder.CornerRadius = new CornerRadius(WindowRadius);
            }
            SourceInitialized += (s, e) =>
            {
                if (global::App.WindowsVersion.IsWindows11OrNewer())
                {
                    global::App.WindowChrome.ApplyRoundedCorners(this);
                    global::App.WindowChrome.SetCaptionColor(this, ThemeColors.AccentColor);
                }
            };

            SizeChanged += (s, e) => UpdateRoundedOverlay();
            DpiChanged += (s, e) => UpdateRoundedOverlay();
            TitleText.Text = title;
            MessageTextBox.Text = message;
            // The Cancel button is only made visible here; without withCancel it keeps the
            // visibility set in XAML.
            if (withCancel)
            {
                CancelButtonBorder.Visibility = Visibility.Visible;
            }
            Loaded += (s, e) =>
            {
                if (AppState.WindowSettings != null)
                {
                    Left = AppState.WindowSettings.XCenterLoc - (Width / 2);
                    Top = AppState.WindowSettings.YCenterLoc - (Height / 2);
                }
                global::App.WindowPositioner.EnsureOnScreen(this);

                UpdateRoundedOverlay();
            };
        }

        private void OnTitleBarMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void UpdateRoundedOverlay()
        {
            if (global::App.WindowsVersion.IsWindows11OrNewer())
            {
                // Windows 保持原生
                return;
            }
            global::App.ElementClipper.ApplyClip(MessageBorder, WindowRadius);
        }

        /// <summary>
        /// Result is set before Close so it is already in place when ShowDialog returns to the
        /// caller.
        /// </summary>
        private void OnOKButtonClick(object sender, MouseButtonEventArgs e)
        {
            Result = AppDialogResult.OK;
            Close();
        }

        private void OnCancelButtonClick(object sender, MouseButtonEventArgs e)
        {
            Result = AppDialogResult.Cancel;
            Close();
        }
    }
}
