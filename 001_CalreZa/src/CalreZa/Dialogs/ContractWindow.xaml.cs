/*
 * Shows a block of contract text in a modal window and returns OK if the user confirms and Cancel
 * otherwise. With singleConfirmButton set, the cancel button is hidden and the confirm label is
 * replaced, which leaves confirming or closing the window as the only choices. Corner rounding
 * follows the same two paths as the action dialog: window chrome on Windows 11 or newer, or
 * otherwise a transparent window whose rootBorder is clipped again on each size or DPI change.
 * Once loaded, a stored center point in AppState.WindowSettings, when present, takes precedence
 * over the owner centering done in Show.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CalreZa.Models;
using App;
using Core;
using Localization;
using DORROLIX.Shared;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Color = System.Windows.Media.Color;

namespace CalreZa.Dialogs
{
    public partial class ContractWindow : Window
    {
        private const double _borderRounding = 10;

        /// <summary>
        /// Any close that bypasses the confirm handler, including the system close, returns Cancel.
        /// </summary>
        public AppDialogResult Result { get; private set; } = AppDialogResult.Cancel;
        public ContractWindow(string contractText, bool singleConfirmButton = false)
        {
            // This must be set before the window is shown, so it happens ahead of
            // InitializeComponent.
            AllowsTransparency = !WindowsVersion.IsWindows11OrNewer();
            InitializeComponent();
            if (WindowsVersion.IsWindows11OrNewer())
            {
                Background = (Brush)FindResource(StringTable.LocalizedText327());
            }
            else
            {
                Background = Brushes.Transparent;
                rootBorder.CornerRadius = new CornerRadius(_borderRounding);
            }

            SourceInitialized += Window_SourceInitialized;
            SizeChanged += Window_SizeChanged;
            DpiChanged += Window_DpiChanged;

            contractBox.Text = contractText;
            // Collapsed takes no layout space, so the confirm button is laid out as if it were the
            // only button.
            if (singleConfirmButton)
            {
                cancelButtonBorder.Visibility = Visibility.Collapsed;

                confirmText.Text = StringTable.LocalizedText331();
            }

            Loaded += Window_Loaded;
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            // Unsubscribing makes the chrome setup run only once.
            SourceInitialized -= Window_SourceInitialized;
            if (!WindowsVersion.IsWindows11OrNewer()) return;

            WindowChrome.ApplyRoundedCorners(this);
            WindowChrome.SetCaptionColor(this, ThemeColors.AccentColor);
        }

        private void UpdateWindowShape()
        {
            if (WindowsVersion.IsWindows11OrNewer()) return;
            ElementClipper.ApplyClip(rootBorder, _borderRounding);
        }

        public static AppDialogResult Show(string contractText, bool singleConfirmButton = false, Window? owner = null)
        {
            var window = new ContractWindow(contractText, singleConfirmButton)
            {
                Owner = owner ?? Application.Current.MainWindow
            };
            // This placement is replaced in Window_Loaded whenever WindowSettings is present.
            if (window.Owner is not null) window.CenterOwner();
            window.ShowDialog();
            return window.Result;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnConfirmClick(object sender, MouseButtonEventArgs e)
        {
            Result = AppDialogResult.OK;
            Close();
        }

        private void OnCancelClick(object sender, MouseButtonEventArgs e)
        {
            Result = AppDialogResult.Cancel;
            Close();
        }
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateWindowShape();
        }

        private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            UpdateWindowShape();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (AppState.WindowSettings is not null)
            {
                // This centers the window on the saved point; for example, XCenterLoc 800 and
                // Width 400 give Left 600.
                Left = AppState.WindowSettings.XCenterLoc - Width / 2;
                Top = AppState.WindowSettings.YCenterLoc - Height / 2;
            }

            WindowPositioner.Activate(this);
            // The clip is applied again once layout has set the real size.
            UpdateWindowShape();
        }
    }
}
