/*
 * Shows and edits the application's path settings and, when FeatureGate.IsEnabled is set, a set of
 * extra tool panels: shortcut creation from an ini file, a mode run, a per-product version
 * override and a per-product file report. On load the path boxes are filled from AppState.Config,
 * and with the gate open three combo boxes are filled in the background from ModeService.GetModes.
 * Each click handler reads the current combo selection or text box, calls a service, then reports
 * the outcome through CustomMessageBox. Handlers that change data call
 * SharedState.Current()?.ReloadData() afterwards so other views pick up the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App;
using Core;
using Localization;
using CalreZa.Dialogs;
using CalreZa.Models;
using DORROLIX.Shared.ScatterRemove.Shortcuts;

namespace CalreZa.UC
{
    public partial class UCSetting : UserControl
    {
        /// <summary>
        /// Resolved on every access, so dialogs are owned by whatever window hosts the control at
        /// that moment; Window.GetWindow returns null while the control is not in a window.
        /// </summary>
        private Window WindowObj => Window.GetWindow(this);

        public UCSetting()
        {
            InitializeComponent();
            // WPF can raise Loaded more than once, for example when the control is taken out of
            // the visual tree and put back, so the handler rebuilds its state each time.
            Loaded += OnLoadedInitSetting;
        }

        private void OnLoadedInitSetting(object s, RoutedEventArgs e)
        {
            // Both boxes are refilled from the config on every load, so unsaved edits are replaced
            // whenever the control is loaded again.
            SavePathBox.Text = AppState.Config.FileSavePath;
            InstallPathBox.Text = AppState.Config.GameInstallPath;

            // Without the gate only the two path boxes are set up; the extra panels keep their
            // markup visibility and their combo boxes stay empty.
            if (!FeatureGate.IsEnabled)
                return;

            ShortcutPanel.Visibility = Visibility.Visible;
            // The shortcut ini path starts out as the file save path and is independent of it
            // afterwards.
            ShortcutPathBox.Text = AppState.Config.FileSavePath;
            ModePanel.Visibility = Visibility.Visible;
            InitFilterComboBox();
            // The three loads are started without awaiting them, so this handler returns at once
            // and the combos fill in whatever order the background work finishes.
            _ = LoadModesAsync();
            ApplyPanel.Visibility = Visibility.Visible;
            _ = LoadProductsAsync();
            PhasePanel.Visibility = Visibility.Visible;
            _ = LoadPhasesAsync();
        }

        private void InitFilterComboBox()
        {
            // Clearing first keeps a repeated Loaded event from adding the four entries twice.
            FilterComboBox.Items.Clear();
            // Each item carries its ScanState in Tag, which GetFilterState reads back; the display
            // text comes only from the string table.
            FilterComboBox.Items.Add(new ComboBoxItem { Content = StringTable.LocalizedText217(), Tag = ScanState.Ready });
            FilterComboBox.Items.Add(new ComboBoxItem { Content = StringTable.LocalizedText218(), Tag = ScanState.Waiting });
            FilterComboBox.Items.Add(new ComboBoxItem { Content = StringTable.LocalizedText219(), Tag = ScanState.Active });
            FilterComboBox.Items.Add(new ComboBoxItem { Content = StringTable.LocalizedText220(), Tag = ScanState.Stopped });
            // Selecting index 0 makes Ready the default filter.
            FilterComboBox.SelectedIndex = 0;
        }

        private async Task LoadModesAsync()
        {
            // ConfigureAwait(false) lets the continuation run on a pool thread, which is why the
            // combo is then updated through Dispatcher.InvokeAsync rather than touched directly.
            IReadOnlyList<LabelSet> products = await Task.Run(ModeService.GetModes).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                ModeComboBox.Items.Clear();
                foreach (LabelSet product in products)
                {
                    // The Tag holds the entry's DisplayName, and that value is what GetComboTag
                    // later returns and the handlers pass on as the product id.
                    ModeComboBox.Items.Add(new ComboBoxItem
                    {
                        Content = product.Edition + StringTable.LocalizedText498() + product.DisplayName + StringTable.LocalizedText69(),
                        Tag = product.DisplayName
                    });
                }
                // An empty mode list leaves nothing selected, so RunMode_Click then stops at its
                // blank-id check.
                if (ModeComboBox.Items.Count > 0)
                {
                    ModeComboBox.SelectedIndex = 0;
                }
            });
        }

        private static string? GetComboTag(ComboBox combo)
        {
            // Returns null when nothing is selected, when the item is not a ComboBoxItem, or when
            // its Tag is not a string.
            return (combo.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        private ScanState GetFilterState()
        {
            // Falls back to Ready when there is no selection or the Tag is not a ScanState.
            return (FilterComboBox.SelectedItem as ComboBoxItem)?.Tag is ScanState state
                ? state
                : ScanState.Ready;
        }

        private void BrowseDownloadPath_Click(object s, MouseButtonEventArgs e)
        {
            // Path changes are refused while the application reports itself busy.
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText221(), StringTable.LocalizedText163(), false, WindowObj);
                return;
            }
            var folder = FileDialogs.BrowseForFolder(Window.GetWindow(this), StringTable.LocalizedText222());
            if (folder != null)
            {
                // The string table suffix is appended to the chosen folder before it is shown;
                // SaveSetting_Click stores the box text exactly as it stands.
                SavePathBox.Text = folder + StringTable.LocalizedText223();
            }
        }

        private void BrowseGamePath_Click(object s, MouseButtonEventArgs e)
        {
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText221(), StringTable.LocalizedText163(), false, WindowObj);
                return;
            }
            // Uses the same dialog title as the download path browser.
            var folder = FileDialogs.BrowseForFolder(Window.GetWindow(this), StringTable.LocalizedText222());
            if (folder != null)
            {
                InstallPathBox.Text = folder + StringTable.LocalizedText223();
            }
        }

        private void SaveSetting_Click(object s, MouseButtonEventArgs e)
        {
            // The click is logged before the busy check, so a refused save still leaves a log
            // entry.
            DiagnosticLog.Log(StringTable.LocalizedText224(), null);
            if (AppState.IsBusy)
            {
                CustomMessageBox.Show(StringTable.LocalizedText221(), StringTable.LocalizedText163(), false, WindowObj);
                return;
            }

            // Nothing is changed unless the user confirms with OK.
            if (CustomMessageBox.Show(StringTable.LocalizedText225(), StringTable.LocalizedText226(), true, WindowObj) != AppDialogResult.OK)
                return;

            AppState.Config.FileSavePath = SavePathBox.Text;
            AppState.Config.GameInstallPath = InstallPathBox.Text;
            // Runs after the two global paths are assigned, but SetProductSettingPath reads the
            // text boxes directly, not the config, to build each product's folders.
            AppState.Config.Products.ForEach(p => SetProductSettingPath(p));
            // The service is stopped only after every product path has been rewritten.
            WebStartLauncher.StopService();
            DiagnosticLog.Log(StringTable.LocalizedText227(), null);
            CustomMessageBox.Show(StringTable.LocalizedText228(), StringTable.LocalizedText163(), false, WindowObj);
        }

        private void OpenLogDirectory_Click(object s, MouseButtonEventArgs e)
        {
            try
            {
                var logDir = Logger.GetLogDirectory();
                // UseShellExecute is needed so the shell opens the directory path instead of
                // trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = logDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure, including a missing directory, is shown with the exception message
                // instead of being thrown.
                CustomMessageBox.Show(StringTable.LocalizedText192() + ex.Message, StringTable.LocalizedText11(), false, WindowObj);
            }
        }

        private void BrowseShortcutPath_Click(object s, MouseButtonEventArgs e)
        {
            // Unlike the other browse handlers this one has no busy check, and the folder is used
            // without an appended suffix.
            var folder = FileDialogs.BrowseForFolder(Window.GetWindow(this), StringTable.LocalizedText229());
            if (folder != null)
                ShortcutPathBox.Text = folder;
        }

        private void ValidateShortcutEntry_Click(object s, MouseButtonEventArgs e)
        {
            // A null Text falls back to the string table value before trimming; a blank path stops
            // here before the reader is called.
            var iniPath = (ShortcutPathBox.Text ?? StringTable.LocalizedText18()).Trim();
            if (string.IsNullOrEmpty(iniPath))
            {
                CustomMessageBox.Show(StringTable.LocalizedText230(), StringTable.LocalizedText231(), false, WindowObj);
                return;
            }
            var parsed = ShortcutIniReader.Parse(iniPath);
            var sb = new StringBuilder();
            sb.AppendLine(StringTable.LocalizedText232() + parsed.Count);
            // Valid and invalid counts always add up to the total; for example 5 parsed entries
            // with 3 valid give an invalid count of 2.
            var activeCount = parsed.Count(x => x.IsValid);
            var invalidCount = parsed.Count - activeCount;
            sb.AppendLine(StringTable.LocalizedText233() + activeCount + StringTable.LocalizedText234() + invalidCount);

            foreach (var entry in parsed)
            {
                // Any kind other than ShortcutKind.App gets the second label.
                string kindName = entry.Kind == ShortcutKind.App ? StringTable.LocalizedText236() : StringTable.LocalizedText235();
                sb.AppendLine(StringTable.LocalizedText237() + entry.Section + StringTable.LocalizedText238() + kindName + StringTable.LocalizedText239() + entry.IsValid);
                // Every entry prints its own errors and then its warnings, so the report grows
                // with the content of the file.
                foreach (var err in entry.Errors)
                    sb.AppendLine(StringTable.LocalizedText240() + err);
                foreach (var warn in entry.Warnings)
                    sb.AppendLine(StringTable.LocalizedText241() + warn);
            }

            CustomMessageBox.Show(sb.ToString(), StringTable.LocalizedText242(), false, WindowObj);
        }

        private void CreateShortcuts_Click(object s, MouseButtonEventArgs e)
        {
            var iniPath = (ShortcutPathBox.Text ?? StringTable.LocalizedText18()).Trim();
            if (string.IsNullOrEmpty(iniPath))
            {
                CustomMessageBox.Show(StringTable.LocalizedText230(), StringTable.LocalizedText231(), false, WindowObj);
                return;
            }
            // Only the count returned by ShortcutManager is reported; details of individual
            // entries are not shown.
            var createdCount = ShortcutManager.CreateShortcuts(iniPath);
            CustomMessageBox.Show(StringTable.LocalizedText243() + createdCount + StringTable.LocalizedText244(), StringTable.LocalizedText231(), false, WindowObj);
        }

        private void RemoveShortcuts_Click(object s, MouseButtonEventArgs e)
        {
            var iniPath = (ShortcutPathBox.Text ?? StringTable.LocalizedText18()).Trim();
            if (string.IsNullOrEmpty(iniPath))
            {
                CustomMessageBox.Show(StringTable.LocalizedText230(), StringTable.LocalizedText231(), false, WindowObj);
                return;
            }
            var removedCount = ShortcutManager.RemoveShortcuts(iniPath);
            CustomMessageBox.Show(StringTable.LocalizedText245() + removedCount + StringTable.LocalizedText246(), StringTable.LocalizedText231(), false, WindowObj);
        }

        private async void RunMode_Click(object s, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the mouse event from being acted on again by parent
            // elements.
            e.Handled = true;

            string? productId = GetComboTag(ModeComboBox);
            if (string.IsNullOrWhiteSpace(productId))
            {
                CustomMessageBox.Show(StringTable.LocalizedText516(), StringTable.LocalizedText517(), false, WindowObj);
                return;
            }

            // A blocked mode ends the run before any probe; a null reason is replaced by a generic
            // message.
            if (ModeService.IsBlocked(productId, out string? blockReason))
            {
                CustomMessageBox.Show(blockReason ?? StringTable.LocalizedText518(), StringTable.LocalizedText517(), false, WindowObj);
                return;
            }

            ScanState filter = GetFilterState();
            bool force = ForceCheckBox.IsChecked == true;

            ProbeOptions probe;
            try
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread, which the
                // following message boxes and control reads need.
                probe = await ModeService.ProbeAsync(productId, filter).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(StringTable.LocalizedText519() + ex.Message, StringTable.LocalizedText517(), false, WindowObj);
                return;
            }

            if (!probe.IsEnabled)
            {
                CustomMessageBox.Show(probe.Reason ?? StringTable.LocalizedText520(), StringTable.LocalizedText517(), false, WindowObj);
                return;
            }

            var sb = new StringBuilder();
            // Builds the confirmation text. With filter Stopped and force off it holds only the
            // Stopped line, a blank line and the closing line. With filter Ready and 25 tags it
            // holds the count line, the first 20 tags, an overflow line with 25, a blank line,
            // both notice lines, another blank line and the closing line.
            if (filter == ScanState.Stopped)
            {
                sb.AppendLine(StringTable.LocalizedText521());
            }
            else
            {
                sb.AppendLine(StringTable.LocalizedText522() + probe.Tags.Count + StringTable.LocalizedText523());
                foreach (string tag in probe.Tags.Take(20))
                {
                    sb.AppendLine(tag);
                }
                if (probe.Tags.Count > 20)
                {
                    sb.AppendLine(StringTable.LocalizedText207() + probe.Tags.Count + StringTable.LocalizedText208());
                }
            }
            if (force || filter != ScanState.Stopped)
            {
                sb.AppendLine();
            }
            if (filter != ScanState.Stopped)
            {
                sb.AppendLine(StringTable.LocalizedText524());
            }
            // This notice shows when force is set, even under Stopped, or when a non-Stopped
            // filter found at least one tag.
            if (force || (filter != ScanState.Stopped && probe.Tags.Count > 0))
            {
                sb.AppendLine(StringTable.LocalizedText525());
            }
            sb.AppendLine();
            sb.AppendLine(StringTable.LocalizedText526());

            // The run itself only starts after the user confirms with OK.
            if (CustomMessageBox.Show(sb.ToString(), StringTable.LocalizedText527(), true, WindowObj) != AppDialogResult.OK)
                return;

            DownloadSettings result;
            try
            {
                // Receives the same id and filter as the probe, plus the force flag.
                result = await ModeService.RunAsync(productId, filter, force).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(StringTable.LocalizedText528() + ex.Message, StringTable.LocalizedText517(), false, WindowObj);
                return;
            }

            if (!result.IsEnabled)
            {
                CustomMessageBox.Show(result.Reason ?? StringTable.LocalizedText529(), StringTable.LocalizedText517(), false, WindowObj);
                return;
            }

            // After a successful run shared data is reloaded and the mode list is rebuilt, which
            // resets the mode combo to its first entry.
            SharedState.Current()?.ReloadData();
            await LoadModesAsync().ConfigureAwait(true);

            var summary = new StringBuilder();
            // The summary always states the retry count; each of the three flags adds its own line
            // only when it is set.
            summary.AppendLine(StringTable.LocalizedText530() + result.RetryCount + StringTable.LocalizedText531());
            if (result.UseCache)
            {
                summary.AppendLine(StringTable.LocalizedText532());
            }
            if (result.VerifyHash)
            {
                summary.AppendLine(StringTable.LocalizedText533());
            }
            if (result.AllowResume)
            {
                summary.AppendLine(StringTable.LocalizedText534());
            }
            summary.AppendLine();
            summary.AppendLine(StringTable.LocalizedText535());

            CustomMessageBox.Show(summary.ToString(), StringTable.LocalizedText536(), false, WindowObj);
        }

        private async Task LoadProductsAsync()
        {
            // Fetches the same mode list as LoadModesAsync in a separate call, so this combo can
            // be selected independently.
            var products = await Task.Run(ModeService.GetModes).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                ProductComboBox.Items.Clear();
                foreach (var product in products)
                {
                    ProductComboBox.Items.Add(new ComboBoxItem
                    {
                        Content = product.Edition + StringTable.LocalizedText498() + product.DisplayName + StringTable.LocalizedText69(),
                        Tag = product.DisplayName
                    });
                }
                if (ProductComboBox.Items.Count > 0)
                {
                    ProductComboBox.SelectedIndex = 0;
                }
            });
        }

        private void ApplyVersionOverride_Click(object s, MouseButtonEventArgs e)
        {
            string? productId = GetComboTag(ProductComboBox);
            if (string.IsNullOrWhiteSpace(productId))
            {
                CustomMessageBox.Show(StringTable.LocalizedText247(), StringTable.LocalizedText248(), false, WindowObj);
                return;
            }

            // The current version is looked up by id in ProductEntries; if the list is null or has
            // no match, the string table fallback is used.
            string currentVersion = AppState.ProductEntries?.Find(z => z.ProductId == productId)?.Version ?? StringTable.LocalizedText18();
            string version = (VersionBox.Text ?? StringTable.LocalizedText18()).Trim();

            bool succeeded;
            string? error;
            // A blank version box resets the override from the current version, while any other
            // text is applied as the new override.
            if (string.IsNullOrWhiteSpace(version))
            {
                succeeded = VersionCatalog.SetOverrideWithDefault(productId, currentVersion, out error);
            }
            else
            {
                succeeded = VersionCatalog.SetOverride(productId, version, out error);
            }

            if (!succeeded)
            {
                CustomMessageBox.Show(error ?? StringTable.LocalizedText249(), StringTable.LocalizedText248(), false, WindowObj);
                return;
            }

            // Shared data is reloaded only after a successful change; on failure the catalog's
            // error, or a generic text, is shown.
            SharedState.Current()?.ReloadData();
            CustomMessageBox.Show(StringTable.LocalizedText250(), StringTable.LocalizedText248(), false, WindowObj);
        }

        private void RemoveVersionOverride_Click(object s, MouseButtonEventArgs e)
        {
            // Unlike ApplyVersionOverride_Click, the selected tag is passed without a blank check,
            // so a missing selection reaches RemoveOverride as null.
            if (!VersionCatalog.RemoveOverride(GetComboTag(ProductComboBox), out string? error))
            {
                CustomMessageBox.Show(error ?? StringTable.LocalizedText251(), StringTable.LocalizedText248(), false, WindowObj);
                return;
            }

            // The version box is reset only when removal succeeds.
            VersionBox.Text = StringTable.LocalizedText18();
            SharedState.Current()?.ReloadData();
            CustomMessageBox.Show(StringTable.LocalizedText252(), StringTable.LocalizedText248(), false, WindowObj);
        }

        private async Task LoadPhasesAsync()
        {
            // Fills the report combo from its own call to ModeService.GetModes, in the same way as
            // the other two loaders.
            var products = await Task.Run(ModeService.GetModes).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                PhaseComboBox.Items.Clear();
                foreach (var product in products)
                {
                    PhaseComboBox.Items.Add(new ComboBoxItem
                    {
                        Content = product.Edition + StringTable.LocalizedText498() + product.DisplayName + StringTable.LocalizedText69(),
                        Tag = product.DisplayName
                    });
                }
                if (PhaseComboBox.Items.Count > 0)
                {
                    PhaseComboBox.SelectedIndex = 0;
                }
            });
        }

        private async void ShowProductReport_Click(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;

            string? productId = GetComboTag(PhaseComboBox);
            if (string.IsNullOrWhiteSpace(productId))
            {
                CustomMessageBox.Show(StringTable.LocalizedText247(), StringTable.LocalizedText499(), false, WindowObj);
                return;
            }

            // The report needs the product to be in ProductEntries and its configured save folder
            // to exist; either failing stops before any file work.
            ProductData? product = AppState.ProductEntries?.Find(z => z.ProductId == productId);
            if (product == null)
            {
                CustomMessageBox.Show(StringTable.LocalizedText500(), StringTable.LocalizedText499(), false, WindowObj);
                return;
            }

            ProductSetting? productSetting = AppState.Config.Products.FirstOrDefault(z => z.ProductID == productId);
            // A product with no setting falls back to the string table value, which then fails the
            // blank or Directory.Exists check.
            string localRoot = productSetting?.FileSavePath ?? StringTable.LocalizedText18();
            if (string.IsNullOrWhiteSpace(localRoot) || !Directory.Exists(localRoot))
            {
                CustomMessageBox.Show(StringTable.LocalizedText501() + localRoot, StringTable.LocalizedText499(), false, WindowObj);
                return;
            }

            Rectangle stats;
            try
            {
                // File statistics are gathered on a pool thread, and ConfigureAwait(true) returns
                // to the UI thread for the report.
                stats = await Task.Run(() => FileVerifier.CollectFileStats(localRoot, product)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(StringTable.LocalizedText502() + ex.Message, StringTable.LocalizedText499(), false, WindowObj);
                return;
            }

            string rootInfo = PathUtils.DescribeRoot(localRoot);
            string contentsInfo = PathUtils.DescribeContents(localRoot);

            var sb = new StringBuilder();
            sb.AppendLine(StringTable.LocalizedText503() + productId + StringTable.LocalizedText504() + rootInfo);
            sb.AppendLine(StringTable.LocalizedText505() + localRoot);
            sb.AppendLine(StringTable.LocalizedText506());
            sb.AppendLine(StringTable.LocalizedText507());
            sb.AppendLine(contentsInfo);
            sb.AppendLine(StringTable.LocalizedText506());
            // The report reads the Rectangle fields in a fixed order: Left, Top and Right each on
            // their own line, then Width plus Bottom as a combined count, then Bottom, Width and
            // Height separately.
            sb.AppendLine(StringTable.LocalizedText508() + stats.Left + StringTable.LocalizedText208());
            sb.AppendLine(StringTable.LocalizedText509() + stats.Top + StringTable.LocalizedText208());
            sb.AppendLine(StringTable.LocalizedText510() + stats.Right + StringTable.LocalizedText208());
            sb.AppendLine(StringTable.LocalizedText511());
            // For example Width 7 and Bottom 3 give a combined count of 10.
            int combinedCount = stats.Width + stats.Bottom;
            sb.AppendLine(StringTable.LocalizedText512() + combinedCount + StringTable.LocalizedText208());
            sb.AppendLine(StringTable.LocalizedText513() + stats.Bottom + StringTable.LocalizedText208());
            sb.AppendLine(StringTable.LocalizedText514() + stats.Width + StringTable.LocalizedText208());
            sb.AppendLine(StringTable.LocalizedText515() + stats.Height + StringTable.LocalizedText208());

            CustomMessageBox.Show(sb.ToString(), StringTable.LocalizedText499(), false, WindowObj);
        }

        private void SetProductSettingPath(ProductSetting setting)
        {
            // Settings whose ProductID is not in the catalog are left untouched.
            var product = AppState.ProductCatalog.Products.FirstOrDefault(x => x.ProductId == setting.ProductID);
            if (product == null)
            {
                return;
            }

            // InstallMode 1 puts both paths under the install box path; every other mode saves
            // under the download path and installs under the install path. Each path is the box
            // text, then the string table separator, then ProductFolderName.
            if (product.InstallMode == 1)
            {
                setting.FileSavePath = InstallPathBox.Text + StringTable.LocalizedText83() + product.ProductFolderName;
                setting.InstallPath = setting.FileSavePath;
            }
            else
            {
                setting.FileSavePath = SavePathBox.Text + StringTable.LocalizedText83() + product.ProductFolderName;
                setting.InstallPath = InstallPathBox.Text + StringTable.LocalizedText83() + product.ProductFolderName;
            }

            // Cleared on both branches once the paths have been assigned.
            setting.IfSetPath = false;
        }
    }
}
