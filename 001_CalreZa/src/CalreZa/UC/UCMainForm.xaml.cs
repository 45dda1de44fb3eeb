/*
 * Hosts two content pages behind a sidebar that animates between 180 and 56 pixels wide. The
 * selected tab is tracked only through button background colors. The tab with the accent brush
 * counts as selected, and the hover handlers and icon refreshes read that color back. Collapsing
 * applies the compact layout before the width animation starts, while expanding applies the open
 * layout when the animation completes. Every icon goes through ToSource, which passes the current
 * compact flag to the thumbnail helper.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using App;
using Core;
using Localization;
using AppResources = App.Resources;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using UserControl = System.Windows.Controls.UserControl;

namespace CalreZa.UC;

public partial class UCMainForm : UserControl
{
    #region Variables

    /// <summary>
    /// Both pages are built once and swapped into contentHost, so each keeps its state between tab
    /// switches.
    /// </summary>
    private readonly UCMainContent _ucHome;
    private readonly UCMainContent _ucSetting;

    private bool _isSidebarCollapsed = false;
    /// <summary>
    /// Set while a width animation runs, and cleared in its Completed handler; toggle clicks are
    /// ignored until then.
    /// </summary>
    private bool _isAnimating = false;
    /// <summary>
    /// True while the sidebar uses the collapsed layout; ToSource hands it to the thumbnail helper
    /// so that the icons match the layout.
    /// </summary>
    private bool _isCompactLayout;

    private const double SidebarOpenWidth = 180.0;
    private const double SidebarClosedWidth = 56.0;
    private const double SpacingWhenOpen = 10.0;
    private const double SpacingWhenClosed = 8.0;

    private static readonly Color AccentOrange = ThemeColors.AccentColor;
    private static readonly Color LightGrayPanel = Color.FromRgb(240, 240, 240);
    /// <summary>
    /// Hover checks compare brush colors against these values, so hover, panel and accent colors
    /// must stay distinct for the state tests to work.
    /// </summary>
    private static readonly Color HoverBackground = Color.FromRgb(180, 180, 180);

    private BitmapImage? _openIcon;
    private BitmapImage? _openLightIcon;
    private BitmapImage? _menuLightIcon;
    private BitmapImage? _menuIcon;
    private BitmapImage? _settingLightIcon;
    private BitmapImage? _settingIcon;

    #endregion

    public UCMainForm()
    {
        // Obj UC Menu Bar
        _ucHome = new(StringTable.LocalizedText211(), StringTable.LocalizedText214());
        _ucSetting = new(StringTable.LocalizedText212(), StringTable.LocalizedText215());

        _openIcon = Helper.BitmapToIcon(AppResources.OPEN);
        _openLightIcon = Helper.BitmapToIcon(AppResources.OPEN_LIGHT);
        _menuLightIcon = Helper.BitmapToIcon(AppResources.MENU_LIGHT);
        _menuIcon = Helper.BitmapToIcon(AppResources.MENU);
        _settingLightIcon = Helper.BitmapToIcon(AppResources.SETTING_LIGHT);
        _settingIcon = Helper.BitmapToIcon(AppResources.SETTING);

        // Initial UC Menu Bar
        InitializeComponent();
        tabOneButton.Background = new SolidColorBrush(AccentOrange);
        contentHost.Content = _ucHome;
        // Starts expanded, so the compact flag is off and every icon gets its first source here.
        SetStateSidebar(true);
    }

    #region Sidebar

    private void ButtonOpenCloseMenu_Click(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click does not bubble further up the element tree.
        e.Handled = true;
        if (_isAnimating) return;

        // Passes the opposite of the current state, so an open sidebar collapses and a collapsed
        // one expands.
        ToggleSidebar(!_isSidebarCollapsed);
    }

    private void ToggleSidebar(bool collapse)
    {
        double from = sidebar.ActualWidth;
        double to = collapse ? SidebarClosedWidth : SidebarOpenWidth;

        // A width already within one pixel of the target is snapped without animating, for example
        // 56.4 when collapsing to 56; the layout is still applied.
        if (Math.Abs(from - to) < 1.0)
        {
            _isSidebarCollapsed = collapse;
            sidebar.Width = to;
            SetStateSidebar(!collapse);
            return;
        }

        _isAnimating = true;
        // Drops any animation still held on Width, so the new one starts cleanly from the measured
        // ActualWidth.
        sidebar.BeginAnimation(WidthProperty, null);

        // The expanded layout is applied only in the Completed handler, once the width reaches
        // 180; collapsing switches layout first.
        if (collapse) SetStateSidebar(false);

        var animWidth = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };

        animWidth.Completed += (_, __) =>
        {
            _isAnimating = false;
            _isSidebarCollapsed = collapse;
            // The finished animation would otherwise keep overriding the local Width value, so it
            // is removed before the final width is written directly.
            sidebar.BeginAnimation(WidthProperty, null);
            sidebar.Width = to;
            SetStateSidebar(!collapse);
        };

        sidebar.BeginAnimation(WidthProperty, animWidth);
    }

    private void SetStateSidebar(bool isExpanded)
    {
        _isCompactLayout = !isExpanded;

        if (isExpanded)
        {
            Grid[] grids = { menuToggleLabel, tabOneLabel, tabTwoLabel };

            foreach (Grid item in grids)
            {
                item.ClearValue(WidthProperty);
                item.HorizontalAlignment = HorizontalAlignment.Stretch;
            }

            // The two branches differ only in the icons' left margin: 10 when open, 8 when
            // collapsed.
            var normalMargin = new Thickness(SpacingWhenOpen, 0, 0, 0);
            menuToggleIcon.HorizontalAlignment = HorizontalAlignment.Left;
            menuToggleIcon.Margin = normalMargin;
            tabOneImage.HorizontalAlignment = HorizontalAlignment.Left;
            tabOneImage.Margin = normalMargin;
            tabTwoImage.HorizontalAlignment = HorizontalAlignment.Left;
            tabTwoImage.Margin = normalMargin;
        }
        else
        {
            Grid[] grids = { menuToggleLabel, tabOneLabel, tabTwoLabel };

            foreach (Grid item in grids)
            {
                item.ClearValue(WidthProperty);
                item.HorizontalAlignment = HorizontalAlignment.Stretch;
            }

            var closedMargin = new Thickness(SpacingWhenClosed, 0, 0, 0);
            menuToggleIcon.HorizontalAlignment = HorizontalAlignment.Left;
            menuToggleIcon.Margin = closedMargin;
            tabOneImage.HorizontalAlignment = HorizontalAlignment.Left;
            tabOneImage.Margin = closedMargin;
            tabTwoImage.HorizontalAlignment = HorizontalAlignment.Left;
            tabTwoImage.Margin = closedMargin;
        }

        // Reapplies all icons so they pick up the new compact flag through ToSource.
        RefreshIconForCurrentState();
        RefreshIconForCurrentState_Home();
    }

    private void RefreshIconForCurrentState()
    {
        // Hover is inferred from the toggle's background color, which the mouse enter and leave
        // handlers set.
        bool isHovered =
            menuToggle.Background is SolidColorBrush b &&
            b.Color == HoverBackground;

        var toggleIcon = isHovered ? _openLightIcon : _openIcon;
        menuToggleIcon.Source = ToSource(toggleIcon!);
    }

    private void GridOpenCloseGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        menuToggle.Background = new SolidColorBrush(HoverBackground);
        RefreshIconForCurrentState();
    }

    private void GridOpenCloseGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        menuToggle.Background = new SolidColorBrush(LightGrayPanel);
        RefreshIconForCurrentState();
    }

    private ImageSource? ToSource(BitmapImage? bmp)
    {
        // The icon fields are assigned in the constructor before any handler or layout call can
        // reach this.
        return ThumbnailHelper.GetThumbnail(bmp!, _isCompactLayout);
    }

    #endregion

    #region Content Content

    private void ButtonHome_Click(object sender, MouseButtonEventArgs e)
    {
        // Set color menu
        tabOneButton.Background = new SolidColorBrush(AccentOrange);
        tabTwoButton.Background = new SolidColorBrush(LightGrayPanel);

        // Set content content
        contentHost.Content = _ucHome;
        // Re-derives both tab icons from the accent color set just above.
        RefreshIconForCurrentState_Home();
    }

    private void ButtonSetting_Click(object sender, MouseButtonEventArgs e)
    {
        // Set color menu
        tabTwoButton.Background = new SolidColorBrush(AccentOrange);
        tabOneButton.Background = new SolidColorBrush(LightGrayPanel);

        // Set content content
        contentHost.Content = _ucSetting;
        RefreshIconForCurrentState_Home();
    }

    #endregion

    #region Menu Bar 

    private void HomeGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        // The selected tab keeps its accent color and icon, so hovering changes only an unselected
        // tab.
        if (tabOneButton.Background is SolidColorBrush background && background.Color == AccentOrange) return;

        tabOneButton.Background = new SolidColorBrush(HoverBackground);
        tabOneImage.Source = ToSource(_menuLightIcon);
    }

    private void HomeGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        if (tabOneButton.Background is SolidColorBrush background && background.Color == AccentOrange) return;

        tabOneButton.Background = new SolidColorBrush(LightGrayPanel);
        tabOneImage.Source = ToSource(_menuIcon);
    }

    private void SettingGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        if (tabTwoButton.Background is SolidColorBrush background && background.Color == AccentOrange) return;

        tabTwoButton.Background = new SolidColorBrush(HoverBackground);
        tabTwoImage.Source = ToSource(_settingLightIcon);
    }

    private void SettingGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        if (tabTwoButton.Background is SolidColorBrush background && background.Color == AccentOrange) return;

        tabTwoButton.Background = new SolidColorBrush(LightGrayPanel);
        tabTwoImage.Source = ToSource(_settingIcon);
    }

    private void RefreshIconForCurrentState_Home()
    {
        // Selection is read from tab one's color alone; with two tabs, an unselected home tab
        // means settings is selected.
        bool showSelected =
            tabOneButton.Background is SolidColorBrush b &&
            b.Color == AccentOrange;

        var tabOneIcon = showSelected ? _menuLightIcon : _menuIcon;
        tabOneImage.Source = ToSource(tabOneIcon!);

        // The pairing is inverted for tab two: it gets the light icon when home is not selected,
        // which matches its accent background.
        var tabTwoIcon = showSelected ? _settingIcon : _settingLightIcon;
        tabTwoImage.Source = ToSource(tabTwoIcon!);
    }

    #endregion
}
