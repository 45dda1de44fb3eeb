/*
 * Presents a modal choice for one product id, with the product's name on the OK option, and
 * reports the user's pick as an AppDialogResult. Show builds the window under an owner (the given
 * one or the application's main window), centers it when an owner exists, blocks in ShowDialog and
 * then returns Result. Result starts at Cancel and changes only in the two click handlers. Rounded
 * corners take one of two paths: when IsWindows11OrNewer is true the chrome helper rounds them
 * once the handle exists; otherwise a transparent window with a clipped rootBorder draws them, and
 * the clip is refreshed on every size or DPI change.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using App;
using Core;
using Localization;
using System.Linq;
using DORROLIX.Shared;
using CalreZa.Models;
using Environment = System.Environment;
using FontFamily = System.Windows.Media.FontFamily;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;


namespace CalreZa.Dialogs
{
    /// <summary>
    /// Interaction logic for ActionSelectWindow.xaml
    /// </summary>
    public partial class ActionSelectWindow : Window
    {
        private const double _borderRounding = 10;
        public AppDialogResult Result { get; private set; }

        public ActionSelectWindow(string gameId)
        {
            // Closing the window any other way, such as with Alt+F4, leaves this Cancel.
            Result = AppDialogResult.Cancel;

            // WPF accepts AllowsTransparency only before the window is shown, so it is set here in
            // the constructor; transparency is needed only on the path where the border clip draws
            // the corners.
            AllowsTransparency = !WindowsVersion.IsWindows11OrNewer();

            InitializeComponent();
            if (WindowsVersion.IsWindows11OrNewer())
            {
                Background =
                    (Brush)this.FindResource(StringTable.LocalizedText327());
            }
            else
            {
                Background = Brushes.Transparent;
                rootBorder.CornerRadius = new CornerRadius(_borderRounding);
            }

            SourceInitialized += Window_SourceInitialized;
            SizeChanged += OnWindowSizeChanged;
            DpiChanged += OnWindowDpiChanged;

            // If the product list is null or has no match, productData is null and the
            // concatenation gives "*  *"; for a product named "Chess" the label reads "* Chess *".
            ProductData? productData = AppState.ProductEntries?.FirstOrDefault(w => w.ProductId == gameId);
            okOption.Content = "* " + productData?.ProductName + " *";

            SharedState.Current()?.ReSortGameList(gameId);

            Loaded += OnLoaded;

            void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
                => UpdateWindowShape();

            void OnWindowDpiChanged(object? sender, DpiChangedEventArgs e)
                => UpdateWindowShape();

            // Clipping waits until Loaded because the border has no real size before layout; the
            // log line then records the final position, size and process bitness.
            void OnLoaded(object? sender, RoutedEventArgs e)
            {
                WindowPositioner.Activate(this);
                UpdateWindowShape();
                string numberFormat = StringTable.LocalizedText129();
                Logger.Log(StringTable.LocalizedText568() + Left.ToString(numberFormat)
                           + StringTable.LocalizedText569() + Top.ToString(numberFormat)
                           + StringTable.LocalizedText570() + ActualWidth.ToString(numberFormat)
                           + StringTable.LocalizedText571() + ActualHeight.ToString(numberFormat)
                           + StringTable.LocalizedText123() + Environment.Is64BitProcess, false);
            }
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            // Unsubscribing makes this run only once per window.
            SourceInitialized -= Window_SourceInitialized;
            if (!WindowsVersion.IsWindows11OrNewer()) return;

            WindowChrome.ApplyRoundedCorners(this);
            WindowChrome.SetCaptionColor(this, ThemeColors.AccentColor);
        }

        private void UpdateWindowShape()
        {
            if (WindowsVersion.IsWindows11OrNewer()) return;
            // The clip uses the same radius as rootBorder.CornerRadius, so content cannot paint
            // past the rounded corners.
            ElementClipper.ApplyClip(rootBorder, _borderRounding);
        }


        public static AppDialogResult Show(string gameId, Window? owner = null)
        {
            Logger.Log($"{StringTable.LocalizedText329()}{gameId}" + $"{StringTable.LocalizedText123()}{Environment.Is64BitProcess}", false);

            var window = new ActionSelectWindow(gameId)
            {
                Owner = owner ?? Application.Current.MainWindow
            };

            // Application.Current.MainWindow can be null, so centering is skipped when there is no
            // owner.
            if (window.Owner is not null) window.CenterOwner();

            window.ShowDialog();

            return window.Result;
        }

        private void handle_border_dragMove(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnGoClick(object sender, MouseButtonEventArgs e)
        {
            // IsChecked is a nullable bool, so an unset or indeterminate state counts as unchecked
            // and yields Abort.
            Result = okOption.IsChecked == true
                ? AppDialogResult.OK
                : AppDialogResult.Abort;
            Close();
        }

        private void OnCancelClick(object sender, MouseButtonEventArgs e)
        {
            Result = AppDialogResult.Cancel;
            Close();
        }
    }
}
