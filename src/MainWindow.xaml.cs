/*
 * Drives the main window. The user picks a drive or folder, previews one of three plans (Smart
 * Sort, Gather, Remove files) built by a shared Sorter on a background task, trims the preview,
 * then applies or undoes it. Each plan lives in its own list field next to the root it was built
 * from, and applying uses that stored list and root, not whatever the folder box says later. Every
 * long run follows one order: create a CancellationTokenSource, SetBusy(true, true), await
 * Task.Run, then EndRun in finally, so the token and the busy flag are always released. Picking a
 * new drive or folder throws away all three previews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace FileSorter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used as the caption of message boxes and as the start of the window title.
    /// </summary>
    private const string AppName = "Fit Sort";

    /// <summary>
    /// Shown over an empty Smart Sort grid; ClearPlan puts this text back each time the preview is
    /// dropped.
    /// </summary>
    private const string SortHint =
        "Point Fit Sort at your capture folder, then click Analyze to preview what will happen.";

    private const string GatherHint =
        "Type part of a name such as NGC 6888 or Flat, then click Find files to preview what will be gathered.";

    private const string RemoveHint =
        "Tick the types to remove (JPG is ticked for you), then click Find files to preview what will move to _Trash.";

    /// <summary>
    /// One Sorter serves all three tabs. Only one run happens at a time because SetBusy disables
    /// every button that starts one while _busy is set.
    /// </summary>
    private readonly Sorter              _sorter           = new();
    /// <summary>
    /// _plan and _planRoot belong together: Analyze sets both and Apply reads both, so a list is
    /// applied to the folder it was computed for even if FolderBox has changed since.
    /// </summary>
    private List<PlanItem>               _plan             = new();
    private string                       _planRoot         = "";
    /// <summary>
    /// Same pairing for the Gather tab: GatherFind sets both, GatherApply reads both.
    /// </summary>
    private List<PlanItem>               _gatherPlan       = new();
    private string                       _gatherRoot       = "";
    /// <summary>
    /// Same pairing for the Remove tab. _rmBytes is the total size shown as Size and in the
    /// confirmation; it comes from the Find result and is measured again from disk after
    /// exclusions.
    /// </summary>
    private List<PlanItem>               _rmPlan           = new();
    private string                       _rmRoot           = "";
    private long                         _rmBytes;
    /// <summary>
    /// Token source of the run in progress, shared by all four Stop buttons. It is null when idle,
    /// which is how Stop_Click knows there is nothing to cancel.
    /// </summary>
    private CancellationTokenSource?     _cts;
    /// <summary>
    /// Mirrors the last SetBusy call; while true, exclusions are refused, apply buttons stay off
    /// and window activation skips the drive refresh.
    /// </summary>
    private bool                         _busy;
    /// <summary>
    /// Set around code that changes DriveList's selection itself, so Drive_SelectionChanged does
    /// not treat it as the user's pick and wipe the previews.
    /// </summary>
    private bool                         _loadingDrives;

    /// <summary>
    /// Full paths picked with Choose files, kept in pick order with no case-insensitive duplicates;
    /// used for the chosen-files scope and to work out a root when FolderBox points nowhere.
    /// </summary>
    private readonly List<string> _chosen = new();

    public MainWindow()
    {
        InitializeComponent();

        // Dark title bar, even though Windows 11 shows its bright one by default.
        SourceInitialized += (_, _) => DarkChrome.TitleBar(this);

        // The banner stars twinkle at different rates.
        Loaded += (_, _) => TwinkleBanner();

        // When a feature is blocked the app asks for a key: this opens the box.
        License.AskForKey = (owner, what) =>
        {
            // The dialog is parented to the window passed in when it is one, else to this window.
            // After it closes the badge is redrawn, and License.CanMove, read after the dialog, is
            // the answer returned.
            new LicenseWindow(what) { Owner = owner as Window ?? this }
                .ShowDialog();

            ShowLicenseState();
            return License.CanMove;
        };

        // Draws the badge and title once at start-up, before any dialog has run.
        ShowLicenseState();

        // The three file lists work the same way, so they share one set of code.
        // Nothing is renamed, removed or written until you click the button.
        SetUpFileList(PlanGrid,   () => _plan,       l => _plan       = l, () =>
        {
            // Rebinds the grid to the list now stored, recounts the stats and re-enables Apply
            // only when idle and rows remain. UpdateStats shows EmptyHint for an empty list, so
            // its text is swapped here to say the emptiness came from exclusions, not from
            // Analyze.
            PlanGrid.ItemsSource = _plan;
            UpdateStats();
            ApplyBtn.IsEnabled = !_busy && _plan.Count > 0;

            if (_plan.Count == 0)
            {
                EmptyHint.Text
                    = "Everything was excluded, so nothing will change. Click Analyze to start again.";
            }
        });

        SetUpFileList(GatherGrid, () => _gatherPlan, l => _gatherPlan = l, () =>
        {
            GatherGrid.ItemsSource = _gatherPlan;
            UpdateGatherStats();
            GatherApplyBtn.IsEnabled = !_busy && _gatherPlan.Count > 0;
        });

        SetUpFileList(RmGrid,     () => _rmPlan,     l => _rmPlan     = l, () =>
        {
            // Unlike a Find result, which carries its own byte total, a trimmed list is measured
            // again: each remaining file's size is read from disk, and a file whose size can't be
            // read counts as 0 bytes, so one bad path can't stop the redraw.
            _rmBytes = _rmPlan.Sum(p =>
            {
                try { return new FileInfo(p.Source).Length; } catch { return 0; }
            });

            RmGrid.ItemsSource = _rmPlan;
            UpdateRemoveStats();
            RmApplyBtn.IsEnabled = !_busy && _rmPlan.Count > 0;
        });

        // Fills the drive list and sets every counter and hint before the window is shown.
        RefreshDrives();
        UpdateStats();
        UpdateGatherStats();
        UpdateRemoveStats();

        // Plugging in a card should not need a button press.
        Activated += (_, _) => { if (!_busy) RefreshDrives(); };
    }

    // ---------------------------------------------------------------
    // Picking a drive
    // ---------------------------------------------------------------

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshDrives();

    /// <summary>
    /// Rebuilds the drive list from scratch and tries to keep the old selection by its root path.
    /// Removable drives are always listed, other fixed drives only with Show all drives ticked, and
    /// the drive holding the Windows folder never. Drives that aren't ready, such as an empty card
    /// reader, are skipped, and a drive whose properties throw is dropped by the catch instead of
    /// ending the refresh.
    /// </summary>
    private void RefreshDrives()
    {
        // Null when nothing is selected, which then matches no item below, so the list comes back
        // unselected.
        string? keep = (DriveList.SelectedItem as DriveItem)?.Root;
        var     all  = AllDrivesBox.IsChecked == true;
        // A root such as "C:\", in the same form as DriveInfo.Name; empty if no root is found,
        // which matches no drive.
        string  sys  = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
                       ?? "";

        var items = new List<DriveItem>();

        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady) continue;

                bool removable = d.DriveType == DriveType.Removable;
                bool fixedData = d.DriveType == DriveType.Fixed
                                 && !string.Equals(d.Name, sys, StringComparison.OrdinalIgnoreCase);

                // Keeps removable drives, and fixed non-system drives only when all is on.
                // Network, optical and RAM drives pass neither test.
                if (!removable && !(all && fixedData)) continue;

                long total = d.TotalSize;
                long free  = d.AvailableFreeSpace;

                string label = string.IsNullOrWhiteSpace(d.VolumeLabel)
                    ? (removable ? "Removable Disk" : "Local Disk") : d.VolumeLabel;

                // The title reads like "E:  CARD" with the trailing backslash dropped. The fourth
                // value is the share in use: 64 GB total with 16 GB free gives 75, and a zero-size
                // volume gives 0 instead of NaN.
                items.Add(new DriveItem(
                    d.Name,
                    $"{d.Name.TrimEnd('\\')}  {label}",
                    $"{FormatSize(free)} free of {FormatSize(total)} · {d.DriveFormat}",
                    total > 0 ? 100.0 * (total - free) / total : 0,
                    removable ? "💾" : "🗄"));
            }
            catch
            {
                // unreadable volume, skip it
            }
        }

        // Replacing ItemsSource and restoring the selection both raise SelectionChanged; the flag
        // makes the handler ignore them, so a refresh never wipes the previews or rewrites
        // FolderBox. If the kept drive has gone, nothing ends up selected.
        _loadingDrives = true;
        DriveList.ItemsSource   = items;
        DriveList.SelectedItem  = items.FirstOrDefault(x =>
            string.Equals(x.Root, keep, StringComparison.OrdinalIgnoreCase));
        _loadingDrives = false;

        // The hint under the list shows only when no drive passed the filters.
        EmptyDrivesText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only a real user pick gets past the guard. It points FolderBox at the drive root and
    /// discards all three previews, because they describe another location.
    /// </summary>
    private void Drive_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingDrives || DriveList.SelectedItem is not DriveItem d) return;

        FolderBox.Text = d.Root;
        ClearPlan();
        ClearGather();
        ClearRemove();

        StatusText.Text = $"Selected {d.Title.Trim()}. Use Analyze (Smart Sort) or Find files (Gather).";
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the units run out, then prints at most one
    /// decimal: 1536 gives "1.5 KB", 3,145,728 gives "3 MB", and anything beyond terabytes stays in
    /// TB. Negative input stays in bytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double   v = bytes;
        int      i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {u[i]}";
    }

    /// <summary>
    /// A folder picked by hand replaces the drive as the working location, so all three previews
    /// are discarded as well.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose the folder to sort or search" };

        if (dlg.ShowDialog() != true) return;

        // Picking a folder clears the drive highlight.
        _loadingDrives  = true;
        // The guard keeps this deselection from reaching Drive_SelectionChanged.
        DriveList.SelectedItem = null;
        _loadingDrives  = false;

        FolderBox.Text = dlg.FolderName;

        ClearPlan();
        ClearGather();
        ClearRemove();
    }

    /// <summary>
    /// Only asks for cancellation; the running handler reports the outcome once its task returns.
    /// All stop buttons are disabled together so a second click does nothing, and SetBusy turns
    /// StopBtn back on for the next run.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_cts == null) return;

        _cts.Cancel();

        StopBtn.IsEnabled          = false;
        StopSortBtn.IsEnabled      = false;
        StopGatherBtn.IsEnabled    = false;
        StopRmBtn.IsEnabled        = false;
        StatusText.Text            = "Stopping...";
    }

    // ---------------------------------------------------------------
    // File lists
    // ---------------------------------------------------------------

    /// <summary>
    /// Wires up one of the three file lists.
    /// </summary>
    /// <remarks>
    /// Selecting works like Windows Explorer: click, Ctrl+click, Shift+click
    /// and Ctrl+A are all on by default. Double click (or Enter) opens the
    /// file. Right click selects what was clicked and offers the usual
    /// actions. Del or the menu excludes the selection from this list, so no
    /// file is ever renamed, moved or removed.
    ///
    /// <paramref name="get"/> and <paramref name="set"/> read and write the
    /// set's current list, which is replaced rather than edited.
    /// <paramref name="changed"/> redraws it afterwards.
    /// </remarks>
    private void SetUpFileList(
        DataGrid                 grid,
        Func<List<PlanItem>>     get,
        Action<List<PlanItem>>   set,
        Action                   changed)
    {
        // Extended mode gives the Ctrl and Shift selection described above.
        grid.SelectionMode = DataGridSelectionMode.Extended;
        // One menu per grid, refilled in ContextMenuOpening every time so its items match the
        // current selection.
        grid.ContextMenu   = new ContextMenu();

        // Opens a file only when the double click landed on a row; clicks on the header, a scroll
        // bar or empty space fall through unhandled.
        grid.MouseDoubleClick += (_, e) =>
        {
            var row = RowAt(e.OriginalSource);

            if (row?.Item is PlanItem p)
            {
                // FileActions returns null on success or a message, which Problem shows.
                Problem(FileActions.Open(p.Source));
                e.Handled = true;
            }
        };

        grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Keep the selection when right clicking part of it, otherwise
            // right clicking a row would silently change what Exclude acts on.
            if (RowAt(e.OriginalSource) is { IsSelected: false } row)
            {
                grid.SelectedItems.Clear();
                row.IsSelected = true;
            }
        };

        // With nothing selected every key passes through to the grid. Enter opens only the first
        // selected item, Delete excludes the whole selection, and Ctrl+C needs Ctrl alone, so
        // Ctrl+Shift+C is not caught. Marking a key handled stops the grid acting on it too, such
        // as moving down a row on Enter.
        grid.PreviewKeyDown += (_, e) =>
        {
            var chosen = Picked();
            if (chosen.Count == 0) return;

            if (e.Key == Key.Enter)
            {
                Problem(FileActions.Open(chosen[0].Source));
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Delete)
            {
                Exclude(chosen, Count(chosen));
                e.Handled = true;
                return;
            }

            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                CopyText(chosen.Select(p => p.Source));
                e.Handled = true;
            }
        };

        grid.ContextMenuOpening += (_, e) =>
        {
            var picked = Picked();

            if (picked.Count == 0)
            {
                // Right clicking empty space should say nothing at all.
                e.Handled = true;
                return;
            }

            // The menu follows the first picked item: TrashFolder rows are folders, which changes
            // the Open label and greys out Open with.
            var first    = picked[0];
            bool many    = picked.Count > 1;
            bool folder  = first.Kind == ActionKind.TrashFolder;

            var menu = grid.ContextMenu;
            menu.Items.Clear();

            // Builds one menu item with an icon glyph, hooks its click and appends it, so the
            // order of the Item calls below is the order on screen.
            MenuItem Item(string header, string glyph, Action click,
                string gesture = "", bool enabled = true, bool bold = false)
            {
                var m = new MenuItem
                {
                    Header           = header,
                    InputGestureText = gesture,
                    IsEnabled        = enabled,
                    FontWeight       = bold ? FontWeights.SemiBold : FontWeights.Normal,
                    Icon             = new TextBlock
                    {
                        Text       = glyph,
                        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                        FontSize   = 14
                    }
                };

                m.Click += (_, _) => click();
                menu.Items.Add(m);
                return m;
            }

            Item(folder   ? "Open folder"
                : many    ? $"Open {picked.Count} files"
                :           "Open", "\uE8E5", () =>
                {
                    // More than ten files asks first. Files open in selection order and the loop
                    // stops at the first failure, showing only that message, so one bad path does
                    // not stack up message boxes.
                    if (picked.Count > 10 && System.Windows.MessageBox.Show(this,
                            $"Open all {picked.Count} files?", AppName,
                            MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    foreach (var p in picked)
                    {
                        string? problem = FileActions.Open(p.Source);
                        if (problem != null) { Problem(problem); break; }
                    }
                },   gesture: "Enter", bold: true);

            // Single-path actions stay in the menu but are greyed out when several rows are
            // picked.
            Item("Open with…", "\uE7AC", () => Problem(FileActions.OpenWith(first.Source)),
                enabled: !many && !folder);

            Item("Show in folder", "\uE838", () => Problem(FileActions.ShowInFolder(first.Source)),
                enabled: !many);

            Item("Properties", "\uE946", () => Problem(FileActions.Properties(first.Source)),
                enabled: !many);

            menu.Items.Add(new Separator());

            Item(many ? $"Copy {picked.Count} paths" : "Copy path", "\uE8C8",
                () => CopyText(picked.Select(p => p.Source)), gesture: "Ctrl+C");

            Item(many ? "Copy file names" : "Copy file name", "\uE8C8",
                () => CopyText(picked.Select(p => Path.GetFileName(p.Source))));

            // The destination of a single row; several destinations are not offered.
            Item("Copy where it goes", "\uE8C8",
                () => CopyText(picked.Select(p => p.Destination)), enabled: !many);

            menu.Items.Add(new Separator());

            // Disabled during a run; Exclude also checks _busy itself, so the Delete key is
            // refused then too.
            Item(many ? $"Exclude these {picked.Count}" : "Exclude", "\uE711",
                () => Exclude(picked, Count(picked)), gesture: "Del",
                enabled: !_busy);

            // Bulk exclusions, which is what makes this fast when a batch is wrong,
            // for example when a night was imaged into the wrong project folder.
            // They work in the plan that is shown, so nothing outside this list
            // is ever touched.
            string? folderOfFile = Path.GetDirectoryName(first.Source);

            // Offered for a single file only. It gathers every row in the current list whose
            // source is in exactly the same folder, not its subfolders, compared without case, and
            // is enabled only when that covers more than the clicked file, since one match would
            // equal plain Exclude.
            if (!many && !folder && folderOfFile != null)
            {
                var fromFolder = get()
                    .Where(p => string.Equals(Path.GetDirectoryName(p.Source), folderOfFile,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Label text for the menu; when no last segment remains, as for a drive root, the
                // full path is shown instead.
                string name = Path.GetFileName(folderOfFile.TrimEnd(Path.DirectorySeparatorChar));
                if (name.Length == 0) name = folderOfFile;

                Item($"Exclude everything from \"{name}\" ({fromFolder.Count})", "\uE8B7",
                    () => Exclude(fromFolder, $"everything from {folderOfFile}"),
                    enabled: !_busy && fromFolder.Count > 1);
            }

            string ext = Path.GetExtension(first.Source);

            // Shown only when every picked row has the same non-empty extension, compared without
            // case. Folder rows are left out of the count, and it is enabled only when more rows
            // of that type exist than are picked: picking 3 of 40 .jpg rows offers "Exclude all
            // .jpg files (40)", picking all 40 greys it out.
            if (!folder && ext.Length > 0
                && picked.All(p => string.Equals(Path.GetExtension(p.Source), ext,
                    StringComparison.OrdinalIgnoreCase)))
            {
                var ofType = get()
                    .Where(p => p.Kind != ActionKind.TrashFolder
                                && string.Equals(Path.GetExtension(p.Source), ext,
                                    StringComparison.OrdinalIgnoreCase))
                    .ToList();

                Item($"Exclude all {ext.ToLowerInvariant()} files ({ofType.Count})", "\uE71C",
                    () => Exclude(ofType, $"all {ext.ToLowerInvariant()} files"),
                    enabled: !_busy && ofType.Count > picked.Count);
            }
        };

        // --- the actions above ---

        List<PlanItem> Picked()
            => grid.SelectedItems.OfType<PlanItem>().ToList();

        // Stores Sorter.Without's result through set and redraws. The status counts the rows that
        // actually left the list, so "It stays" or "They stay" follows the real change rather than
        // the request.
        void Exclude(IReadOnlyCollection<PlanItem> items, string what)
        {
            if (_busy || items.Count == 0) return;

            int before = get().Count;

            set(Sorter.Without(get(), items));
            changed();

            int removed = before - get().Count;

            StatusText.Text = $"Excluded {what}. "
                + $"{(removed == 1 ? "It stays" : "They stay")} where "
                + $"{(removed == 1 ? "it is" : "they are")}; {get().Count:N0} left in the list.";
        }

        // A null message means the action worked and nothing is shown.
        void Problem(string? message)
        {
            if (message != null) System.Windows.MessageBox.Show(this, message, AppName);
        }
    }

    /// <summary>
    /// Status label: the file name for one item, otherwise a count with culture grouping such as
    /// "1,234 items".
    /// </summary>
    private static string Count(IReadOnlyCollection<PlanItem> items)
        => items.Count == 1 ? Path.GetFileName(items.First().Source) : $"{items.Count:N0} items";

    /// <summary>
    /// The row under a point, if that is where something really was.
    /// </summary>
    private static DataGridRow? RowAt(object? source)
    {
        // Climbs from the clicked element until a row is found. Visuals climb the visual tree;
        // text elements such as a Run are not Visuals, so the logical tree is used for them. A
        // column header or scroll bar ends the search with null, as does running out of parents
        // over empty space.
        DependencyObject? o = source as DependencyObject;

        while (o != null)
        {
            if (o is DataGridRow row) return row;

            // Empty space and the header are not rows.
            if (o is DataGridColumnHeader or ScrollBar) return null;

            o = o is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(o)
                : LogicalTreeHelper.GetParent(o);
        }

        return null;
    }

    /// <summary>
    /// One path per line. SetText can throw when another program holds the clipboard, so a failure
    /// goes to the status bar instead of escaping the event handler.
    /// </summary>
    private void CopyText(IEnumerable<string> lines)
    {
        try
        {
            System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, lines));
            StatusText.Text = "Copied.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not copy: " + ex.Message;
        }
    }

    // ---------------------------------------------------------------
    // Licensing
    // ---------------------------------------------------------------

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Unlike the AskForKey path, no feature name is passed as the challenge; the badge is redrawn
    /// afterwards in case a key was entered.
    /// </summary>
    private void License_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow(challenge: null) { Owner = this }.ShowDialog();
        ShowLicenseState();
    }

    /// <summary>
    /// Three badge states in order of priority: licensed, trial over, or the trial summary. The
    /// colour is green when licensed, GoldBrush when one day or less remains and InkBrush
    /// otherwise, both looked up as resources. The title carries the summary only while unlicensed.
    /// </summary>
    private void ShowLicenseState()
    {
        TrialBadge.Content = License.Licensed != null ? "✓  Licensed"
                           : License.TrialOver        ? "Trial ended · enter key"
                           : $"✦  {License.Summary}";

        TrialBadge.Foreground =
            License.Licensed != null ? new SolidColorBrush(Color.FromRgb(52, 211, 153)) :
            License.DaysLeft <= 1    ? (Brush)FindResource("GoldBrush") : (Brush)FindResource("InkBrush");

        TrialBadge.ToolTip = License.Licensed != null
            ? $"{License.Summary}. Click to see your key details."
            : "Free 5-day trial. Click to enter a full key.";

        Title = AppName + " - Smart Sort"
                + (License.Licensed == null ? $"  ·  {License.Summary}" : "");
    }

    /// <summary>
    /// Each star fades to a different depth and back, at its own pace, the
    /// way a real night sky does. The phases are offset so they do not all
    /// breathe together, and the pace is kept slow so it reads as calm rather
    /// than fussy.
    /// </summary>
    private void TwinkleBanner()
    {
        // A fixed seed gives the same paces and offsets on every launch. Each star fades from its
        // XAML opacity to 30% of it and back, so 0.9 dims to 0.27; one half-cycle lasts 1.4 to 3.8
        // seconds and the start is delayed by up to 2 seconds.
        var rnd = new Random(6888);

        foreach (var child in BannerStars.Children)
        {
            // Only the Path shapes on the canvas are stars; any other child is left alone.
            if (child is not System.Windows.Shapes.Path star) continue;

            double full = star.Opacity;
            double low  = full * 0.30;

            var anim = new DoubleAnimation(full, low,
                TimeSpan.FromSeconds(1.4 + rnd.NextDouble() * 2.4))
            {
                BeginTime     = TimeSpan.FromSeconds(rnd.NextDouble() * 2.0),
                AutoReverse   = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase()
            };

            star.BeginAnimation(OpacityProperty, anim);
        }
    }

    /// <summary>
    /// Dims the chosen-files text unless that scope is on, and opens the picker at once when that
    /// scope is picked with nothing chosen. Both radios share this handler, but Checked fires only
    /// for the one being checked.
    /// </summary>
    private void SortScope_Changed(object sender, RoutedEventArgs e)
    {
        if (ChooseFilesBtn == null) return;   // raised while the window is still building

        bool chosen = SortChosenRadio.IsChecked == true;

        ChosenText.Opacity     = chosen ? 1.0 : 0.5;

        // Asking for a scope you have not filled in yet should not need a
        // second click, so the picker opens straight away.
        if (chosen && _chosen.Count == 0) ChooseFiles_Click(sender, e);
    }

    /// <summary>
    /// Adds picked files to _chosen, skipping ones already there, so several picks build one list.
    /// The picker starts in FolderBox's folder when it exists, otherwise beside the last chosen
    /// file. Checking SortChosenRadio below runs SortScope_Changed again, but _chosen is no longer
    /// empty, so the picker does not reopen.
    /// </summary>
    private void ChooseFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title           = "Choose the files to sort",
            Multiselect     = true,
            CheckFileExists = true,
            Filter          = "All files (*.*)|*.*|FITS images (*.fit;*.fits;*.fts)|*.fit;*.fits;*.fts|Camera raw (*.cr2;*.cr3;*.nef;*.arw;*.dng)|*.cr2;*.cr3;*.nef;*.arw;*.dng|Images (*.jpg;*.png;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.tif;*.tiff"
        };

        // Start where the other files already are
        string root = CleanRoot(FolderBox.Text);
        if (Directory.Exists(root)) dlg.InitialDirectory = root;
        else if (_chosen.Count > 0)
        {
            string? last = Path.GetDirectoryName(_chosen[^1]);
            if (last != null && Directory.Exists(last)) dlg.InitialDirectory = last;
        }

        if (dlg.ShowDialog(this) != true) return;

        foreach (string f in dlg.FileNames)
            if (!_chosen.Contains(f, StringComparer.OrdinalIgnoreCase)) _chosen.Add(f);

        SortChosenRadio.IsChecked = true;   // You have already asked for this

        // Start the sort where the files are, so you do not have to also
        // point the Folder box somewhere.
        if (!Directory.Exists(root))
        {
            // FolderBox is filled with the folder the chosen files share only when it points
            // nowhere; a valid folder already in it is kept.
            string? common = CommonFolder(_chosen);
            if (common != null) FolderBox.Text = common;
        }

        UpdateChosenText();
        // The scope has changed, so any preview built before it is stale.
        ClearPlan();
    }

    /// <summary>
    /// The scope radio is left as it is, so Analyze will ask for files if the chosen scope is still
    /// on.
    /// </summary>
    private void ClearChosen_Click(object sender, RoutedEventArgs e)
    {
        _chosen.Clear();
        UpdateChosenText();
        ClearPlan();
    }

    /// <summary>
    /// The tooltip lists up to 25 names and then a remainder: 30 files give 25 names and "… and 5
    /// more". Clear shows only when there is something to clear.
    /// </summary>
    private void UpdateChosenText()
    {
        ChosenText.Text = _chosen.Count switch
        {
            0 => "No files chosen",
            1 => $"1 file chosen: {Path.GetFileName(_chosen[0])}",
            _ => $"{_chosen.Count:N0} files chosen"
        };

        ChosenText.ToolTip = _chosen.Count == 0
            ? null
            : string.Join("\n", _chosen.Take(25).Select(Path.GetFileName)) +
              (_chosen.Count > 25 ? $"\n… and {_chosen.Count - 25:N0} more" : "");

        ClearChosenBtn.Visibility = _chosen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The longest folder every file shares, used as the sort root when
    /// files were chosen one by one.
    /// </summary>
    private static string? CommonFolder(IReadOnlyList<string> files)
    {
        // Starts from the first file's folder and, for each later file, climbs one level at a time
        // until that file's folder equals it or lies under it. The separator is added after
        // trimming, so "C:\" is tested as "C:\" and "C:\a" as "C:\a\", which keeps "C:\ab" from
        // matching "C:\a". C:\a\b\x.fit and C:\a\c\y.fit give C:\a; files on different drives
        // climb past the root to null.
        if (files.Count == 0) return null;

        string? common = Path.GetDirectoryName(files[0]);

        foreach (string f in files.Skip(1))
        {
            string dir = Path.GetDirectoryName(f) ?? "";
            while (common != null
                   && !dir.Equals(common, StringComparison.OrdinalIgnoreCase)
                   && !dir.StartsWith(common.TrimEnd(Path.DirectorySeparatorChar)
                                      + Path.DirectorySeparatorChar,
                                      StringComparison.OrdinalIgnoreCase))
            {
                common = Path.GetDirectoryName(common);
            }
        }

        return common;
    }

    // ---------------------------------------------------------------
    // Analyze
    // ---------------------------------------------------------------

    private static string CleanRoot(string text)
    {
        // Strips spaces and surrounding quotes, and turns a bare drive letter into its root: "E:"
        // becomes "E:\". Without the backslash, "E:" names the current directory on drive E rather
        // than its root.
        string s = text.Trim().Trim('"');
        if (s.Length == 2 && s[1] == ':') s += "\\";
        return s;
    }

    /// <summary>
    /// Reads and checks every option on the UI thread, then runs Sorter.Analyze on a background
    /// task and shows the result as the preview. Each failed check returns before ClearPlan, so the
    /// previous preview survives a mistake.
    /// </summary>
    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        // What is in the box is the authority: dropping a drive in can leave
        // the box pointing nowhere, and the drive list highlight can lag behind.
        string root = CleanRoot(FolderBox.Text);

        if (!Directory.Exists(root))
        {
            // With the chosen-files scope, a missing root falls back to the folder those files
            // share, and the box is updated to match.
            if (SortChosenRadio.IsChecked == true && CommonFolder(_chosen) is { } common)
            {
                root           = common;
                FolderBox.Text = common;
            }
        }

        if (!Directory.Exists(root))
        {
            System.Windows.MessageBox.Show("Choose an existing drive or folder first.", AppName);
            return;
        }

        // A non-number gives 2 and zero or less becomes 1: "abc" gives 2, "0" gives 1, "5" stays
        // 5.
        if (!int.TryParse(MinBox.Text, out int minGroup)) minGroup = 2;
        minGroup = Math.Max(1, minGroup);

        // Gathered here so a typing mistake is caught before the background
        // task starts, not discovered partway through applying.
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (RemJpg.IsChecked      == true) extensions.UnionWith(FileTypes.Jpg);
        if (RemImages.IsChecked   == true) extensions.UnionWith(FileTypes.Images);
        if (RemVideo.IsChecked    == true) extensions.UnionWith(FileTypes.Video);
        if (RemAudio.IsChecked    == true) extensions.UnionWith(FileTypes.Audio);
        if (RemDocs.IsChecked     == true) extensions.UnionWith(FileTypes.Documents);
        if (RemArchives.IsChecked == true) extensions.UnionWith(FileTypes.Archives);
        if (RemTemp.IsChecked     == true) extensions.UnionWith(FileTypes.Temp);
        // Typed extensions are added on top of the ticked groups. An empty set is allowed here,
        // unlike the Remove tab, where it stops the search.
        extensions.UnionWith(FileTypes.ParseCustom(RemCustom.Text));

        IReadOnlyList<string>? only = null;
        if (SortChosenRadio.IsChecked == true)
        {
            // Files deleted or moved since they were chosen are dropped, and the label is redrawn
            // before the empty check so it matches what is left.
            _chosen.RemoveAll(f => !File.Exists(f));
            UpdateChosenText();

            if (_chosen.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Click Choose files… and pick the files to sort first.", AppName);
                return;
            }

            // ToList makes a new list, so later changes to _chosen can't reach the background
            // task.
            only = _chosen.ToList();
        }

        // Validate the new folder's name up front, so a typo stops here rather
        // than halfway through applying.
        string? group  = null;
        bool    single = false;

        if (NewFolderBox.IsChecked == true)
        {
            group = NewFolderName.Text.Trim();

            // Rejects a blank name and names made only of dots, such as "." or "..", which would
            // point at the current or parent folder.
            if (group.Length == 0 || group.Trim('.').Length == 0)
            {
                System.Windows.MessageBox.Show(
                    "Type a name for the new folder, or untick \"Put them in a new folder named\".",
                    AppName);
                NewFolderName.Focus();
                return;
            }

            // _Trash is reserved for Undo.
            if (group.Equals(Sorter.TrashName, StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show(
                    "_Trash is where Fit Sort keeps things for Undo. Please choose another name.",
                    AppName);
                return;
            }

            // All in one folder counts only when the new-folder box is ticked; otherwise single
            // stays false whatever that box shows.
            single = OneFolderBox.IsChecked == true;
        }

        var opt = new SortOptions(
            SimSlider.Value,
            minGroup,
            DupBox.IsChecked == true,
            EmptyBox.IsChecked == true,
            extensions,
            NumbersMatter:         NumbersBox.IsChecked  == true,
            ProtectProgramFolders: ProtectBox.IsChecked  == true,
            OnlyFiles:             only,
            DestinationName:       group,
            OneFolder:             single);

        // The old preview goes before the run, so an error or a stop leaves an empty list rather
        // than a stale one beside new settings.
        ClearPlan();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            // Progress created here on the UI thread posts each report back to it, so the lambda
            // can set StatusText while Analyze runs on another thread.
            IProgress<string> p = new Progress<string>(s => StatusText.Text = s);

            AnalysisResult result = await Task.Run(() =>
                _sorter.Analyze(root, opt, p, ct));

            // The root is stored with the list, so Apply uses this root even if the box changes
            // later.
            _plan       = result.Items;
            _planRoot   = root;
            PlanGrid.ItemsSource = _plan;
            UpdateStats();

            // With nothing to do, the summary takes the place of the starting hint.
            if (_plan.Count == 0)
                EmptyHint.Text = result.Summary;

            StatusText.Text = result.Summary
                              + (_plan.Count > 0
                                 ? "  Review the list, then click Apply changes."
                                 : "");
        }
        catch (OperationCanceledException)
        {
            // A stop during analysis ends here; the preview was already cleared and no file was
            // touched by this handler.
            StatusText.Text = "Stopped. Nothing was changed.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Analysis failed.";
        }
        finally
        {
            // Runs on success, stop and failure alike, releasing the token and re-enabling the
            // buttons.
            EndRun();
        }
    }

    // ---------------------------------------------------------------
    // Apply
    // ---------------------------------------------------------------

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to apply returns quietly; a false answer from License.Allow stops the apply
        // before any confirmation is shown.
        if (_plan.Count == 0) return;

        if (!License.Allow(this, "Apply changes")) return;

        // Count what will be removed by type
        int removing = _plan.Count(p => p.Kind == ActionKind.RemoveFile);

        // A whole drive is a stored root equal to its own path root: "E:\" gives true, "E:\Lights"
        // gives false. Only then does the confirmation carry the entire-drive warning.
        bool wholeDrive = String.Equals(
            System.IO.Path.GetPathRoot(_planRoot),
            _planRoot,
            StringComparison.OrdinalIgnoreCase);

        string message =
            $"Apply {_plan.Count:N0} action(s) in:\n{_planRoot}\n\n" +
            (wholeDrive
                ? "This is an ENTIRE DRIVE: files from all its folders will be gathered into Sorted\\ on the drive.\n\n"
                : "") +
            (removing > 0
                ? $"{removing:N0} file(s) will be moved to _Trash because of their type.\n\n"
                : "") +
            "Nothing is permanently deleted. Discarded folders and duplicates are " +
            "moved into _Trash, and you can use \"Undo last run\" afterwards.\n\n" +
            "Don't unplug the drive while this runs.";

        if (System.Windows.MessageBox.Show(
                message,
                "Confirm",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            // Local copies pin the list and root for the task; ClearPlan swaps _plan for a new
            // list, and the closure would otherwise read the field when it runs.
            var plan    = _plan;
            string root = _planRoot;
            IProgress<string> p = new Progress<string>(s => StatusText.Text = s);

            var (done, errors) = await Task.Run(() => _sorter.Apply(root, plan, p, ct));

            // The wording depends on whether Stop was pressed, not on errors; after a stop the
            // count Apply returned is shown and Undo is suggested.
            StatusText.Text = ct.IsCancellationRequested
                ? $"Stopped: {done:N0} item(s) were moved. Use \"Undo last run\" to put them back."
                : $"Done: {done:N0} item(s) moved." +
                  (errors.Count > 0 ? $" {errors.Count} problem(s)." : "");

            // Dropped once Apply returns, stopped or not, since the files it describes have moved.
            ClearPlan();

            // Errors are listed after the status line is set, so the summary is visible behind the
            // box.
            if (errors.Count > 0) ShowErrors(errors);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Apply failed.";
        }
        finally
        {
            EndRun();
        }
    }

    // ---------------------------------------------------------------
    // Undo
    // ---------------------------------------------------------------

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Undo acts on the location in FolderBox now, not on _planRoot, so the box must point at
        // the folder that was sorted.
        string root = CleanRoot(FolderBox.Text);

        if (!Directory.Exists(root))
        {
            System.Windows.MessageBox.Show("Choose the drive or folder you sorted first.", AppName);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            "Undo the most recent Smart Sort run in this location?",
            "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.OK) return;

        // The preview is dropped before files move back, because it would no longer match the
        // folder.
        ClearPlan();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            var (restored, errors) = await Task.Run(() => _sorter.UndoLast(root, ct));

            // A stop reports the partial count and suggests pressing Undo again to finish the
            // rest.
            StatusText.Text = ct.IsCancellationRequested
                ? $"Undo stopped: {restored:N0} item(s) restored so far. Click Undo again to finish."
                : $"Undo complete: {restored:N0} item(s) restored." +
                  (errors.Count > 0 ? $" {errors.Count} problem(s)." : "");

            if (errors.Count > 0) ShowErrors(errors);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Undo failed.";
        }
        finally
        {
            EndRun();
        }
    }

    // ---------------------------------------------------------------
    // Gather
    // ---------------------------------------------------------------

    private void GatherBrowse_Click(object sender, RoutedEventArgs e)
    {
        // A new destination makes the current gather preview stale, so it is dropped.
        var dlg = new OpenFolderDialog { Title = "Choose the folder to gather files into" };

        if (dlg.ShowDialog() != true) return;

        GatherDestBox.Text = dlg.FolderName;
        ClearGather();
    }

    /// <summary>
    /// Same flow as Analyze: check the root, build the options, drop the old preview, then search
    /// on a background task and show the result.
    /// </summary>
    private async void GatherFind_Click(object sender, RoutedEventArgs e)
    {
        string root = CleanRoot(FolderBox.Text);

        if (!Directory.Exists(root))
        {
            System.Windows.MessageBox.Show("Choose an existing drive or folder first.", AppName);
            return;
        }

        // Name starts the same selects SameNames; otherwise the contains search is used.
        var mode = GatherModeSame.IsChecked == true
            ? GatherMode.SameNames
            : GatherMode.NameContains;

        var opt = new GatherOptions(
            mode,
            GatherTermBox.Text,
            GatherDestBox.Text,
            true,
            GatherCopyMarksBox.IsChecked != true);

        ClearGather();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            IProgress<string> p = new Progress<string>(s => StatusText.Text = s);

            GatherResult result = await Task.Run(() => _sorter.FindForGather(root, opt, p, ct));

            _gatherPlan = result.Items;
            // Stored so Gather into one folder uses this root even if FolderBox changes later.
            _gatherRoot = root;
            GatherGrid.ItemsSource = _gatherPlan;
            UpdateGatherStats();

            if (_gatherPlan.Count == 0)
                GatherEmptyHint.Text = result.Summary;

            StatusText.Text = result.Summary
                              + (_gatherPlan.Count > 0
                                 ? "  Review the list, then click Gather into one folder."
                                 : "");
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Stopped. Nothing was changed.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Search failed.";
        }
        finally
        {
            EndRun();
        }
    }

    private async void GatherApply_Click(object sender, RoutedEventArgs e)
    {
        if (_gatherPlan.Count == 0) return;

        if (!License.Allow(this, "Gather")) return;

        // The folder named in the confirmation comes from the first row's destination, or is empty
        // when that has no folder part.
        string dest = Path.GetDirectoryName(_gatherPlan[0].Destination) ?? "";

        var confirm = System.Windows.MessageBox.Show(
            $"Move {_gatherPlan.Count:N0} file(s) into:\n{dest}\n\n" +
            "Files are moved, never deleted. If two files share a name, the second gets " +
            "a (2) added. You can use \"Undo last gather\" afterwards.\n\n" +
            "Don't unplug the drive while this runs.",
            "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.OK) return;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            // Local copies pin the list and root the background task works on.
            var plan    = _gatherPlan;
            string root = _gatherRoot;
            IProgress<string> p = new Progress<string>(s => StatusText.Text = s);

            var (done, errors) = await Task.Run(() => _sorter.ApplyGather(root, plan, p, ct));

            StatusText.Text = ct.IsCancellationRequested
                ? $"Stopped: {done:N0} file(s) were gathered. Use \"Undo last gather\" to put them back."
                : $"Gathered {done:N0} file(s)." +
                  (errors.Count > 0 ? $" {errors.Count} problem(s)." : "");

            // Dropped after ApplyGather returns, since the listed files have moved.
            ClearGather();

            if (errors.Count > 0) ShowErrors(errors);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Gather failed.";
        }
        finally
        {
            EndRun();
        }
    }

    // ---------------------------------------------------------------
    // Undo gather
    // ---------------------------------------------------------------

    private async void GatherUndo_Click(object sender, RoutedEventArgs e)
    {
        // Like Smart Sort's undo, this uses the location in FolderBox now, not _gatherRoot.
        string root = CleanRoot(FolderBox.Text);

        if (!Directory.Exists(root))
        {
            System.Windows.MessageBox.Show("Choose the drive or folder you gathered from first.", AppName);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            "Put the files from the most recent gather back where they came from?",
            "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.OK) return;

        ClearGather();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            var (restored, errors) = await Task.Run(() => _sorter.UndoGather(root, ct));

            StatusText.Text = ct.IsCancellationRequested
                ? $"Undo stopped: {restored:N0} file(s) put back so far. Click Undo again to finish."
                : $"Undo complete: {restored:N0} file(s) put back." +
                  (errors.Count > 0 ? $" {errors.Count} problem(s)." : "");

            if (errors.Count > 0) ShowErrors(errors);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Undo failed.";
        }
        finally
        {
            EndRun();
        }
    }

    // ---------------------------------------------------------------
    // Remove files
    // ---------------------------------------------------------------

    private async void RmFind_Click(object sender, RoutedEventArgs e)
    {
        // Builds the set of extensions to match, then searches for files to move to _Trash and
        // shows them as the preview.
        string root = CleanRoot(FolderBox.Text);

        if (!Directory.Exists(root))
        {
            System.Windows.MessageBox.Show("Choose an existing drive or folder first.", AppName);
            return;
        }

        var ext = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // PNG and TIFF are added as literal extensions, while the other boxes draw on FileTypes
        // groups; typed entries join the same set.
        if (RmJpg.IsChecked  == true) ext.UnionWith(FileTypes.Jpg);
        if (RmPng.IsChecked  == true) { ext.Add(".png"); }
        if (RmTif.IsChecked  == true) { ext.Add(".tif"); ext.Add(".tiff"); }
        if (RmRaw.IsChecked  == true) ext.UnionWith(FileTypes.Raw);
        if (RmTemp.IsChecked == true) ext.UnionWith(FileTypes.Temp);
        ext.UnionWith(FileTypes.ParseCustom(RmCustom.Text));

        // With no type at all the search is refused before anything runs.
        if (ext.Count == 0)
        {
            System.Windows.MessageBox.Show("Tick a file type or type your own extension first.", AppName);
            return;
        }

        var opt = new RemoveOptions(ext, RmNameBox.Text);

        ClearRemove();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            IProgress<string> p = new Progress<string>(s => StatusText.Text = s);

            RemoveResult result = await Task.Run(
                () => _sorter.FindForRemove(root, opt, p, ct));

            _rmPlan  = result.Items;
            _rmRoot  = root;
            // The byte total comes with the result, so files are measured again only after an
            // exclusion.
            _rmBytes = result.TotalBytes;
            RmGrid.ItemsSource = _rmPlan;
            UpdateRemoveStats();

            if (_rmPlan.Count == 0)
                RmEmptyHint.Text = result.Summary;

            StatusText.Text = result.Summary
                              + (_rmPlan.Count > 0 ? "  Review the list, then click Move to _Trash." : "");
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Stopped. Nothing was changed.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Search failed.";
        }
        finally
        {
            EndRun();
        }
    }

    private async void RmApply_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation shows the count and size from _rmBytes and names the stored _rmRoot,
        // not FolderBox.
        if (_rmPlan.Count == 0) return;

        if (!License.Allow(this, "Remove")) return;

        var confirm = System.Windows.MessageBox.Show(
            $"Move {_rmPlan.Count:N0} file(s) ({FormatSize(_rmBytes)}) to " +
            $"_Trash inside:\n{_rmRoot}\n\n" +
            "Nothing is permanently deleted. You can use \"Undo last removal\" afterwards, " +
            "or empty the _Trash folder yourself when you are sure.\n\n" +
            "Don't unplug the drive while this runs.",
            "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.OK) return;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            // Local copies pin the list and root the background task works on.
            var plan    = _rmPlan;
            string root = _rmRoot;
            IProgress<string> p = new Progress<string>(s => StatusText.Text = s);

            var (done, errors) = await Task.Run(
                () => _sorter.ApplyRemove(root, plan, p, ct));

            StatusText.Text = ct.IsCancellationRequested
                ? $"Stopped: {done:N0} file(s) were moved to _Trash. Use \"Undo last removal\" to put them back."
                : $"Moved {done:N0} file(s) to _Trash." +
                  (errors.Count > 0 ? $" {errors.Count} problem(s)." : "");

            // Dropped after ApplyRemove returns, since the listed files have moved.
            ClearRemove();

            if (errors.Count > 0) ShowErrors(errors);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Removal failed.";
        }
        finally
        {
            EndRun();
        }
    }

    private async void RmUndo_Click(object sender, RoutedEventArgs e)
    {
        // The removal to undo is looked up from FolderBox's location now, not from _rmRoot.
        string root = CleanRoot(FolderBox.Text);

        if (!Directory.Exists(root))
        {
            System.Windows.MessageBox.Show("Choose the drive or folder you removed files from first.", AppName);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            "Put the files from the most recent removal back where they came from?",
            "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.OK) return;

        ClearRemove();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true, true);

        try
        {
            var (restored, errors) = await Task.Run(() => _sorter.UndoRemove(root, ct));

            StatusText.Text = ct.IsCancellationRequested
                ? $"Undo stopped: {restored:N0} file(s) put back so far. Click Undo again to finish."
                : $"Undo complete: {restored:N0} file(s) put back." +
                  (errors.Count > 0 ? $" {errors.Count} problem(s)." : "");

            if (errors.Count > 0) ShowErrors(errors);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, AppName);
            StatusText.Text = "Undo failed.";
        }
        finally
        {
            EndRun();
        }
    }

    // ---------------------------------------------------------------
    // Display
    // ---------------------------------------------------------------

    private void ClearPlan()
    {
        // Gives _plan a fresh list instead of emptying the old one, so a list already handed to a
        // task is not cleared under it; the grid is unbound, Apply is disabled and the starting
        // hint is restored, which UpdateStats then shows.
        _plan = new();
        PlanGrid.ItemsSource = null;
        ApplyBtn.IsEnabled   = false;
        EmptyHint.Text       = SortHint;
        UpdateStats();
    }

    private void ClearGather()
    {
        // Fresh list for the same reason as ClearPlan; the Gather hint comes back.
        _gatherPlan = new();
        GatherGrid.ItemsSource  = null;
        GatherApplyBtn.IsEnabled = false;
        GatherEmptyHint.Text    = GatherHint;
        UpdateGatherStats();
    }

    private void ClearRemove()
    {
        _rmPlan  = new();
        // Reset with the list so Size reads "0 B".
        _rmBytes = 0;
        RmGrid.ItemsSource   = null;
        RmApplyBtn.IsEnabled = false;
        RmEmptyHint.Text     = RemoveHint;
        UpdateRemoveStats();
    }

    /// <summary>
    /// Folders counts distinct source folders without case: three files in E:\Night1 and two in
    /// E:\Night2 give Folders 2.
    /// </summary>
    private void UpdateRemoveStats()
    {
        RmStatFiles.Text   = _rmPlan.Count.ToString("N0");
        RmStatSize.Text    = FormatSize(_rmBytes);
        RmStatFolders.Text = _rmPlan.Select(p => Path.GetDirectoryName(p.Source))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .Count()
                                    .ToString("N0");

        RmEmptyHint.Visibility = _rmPlan.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Groups counts distinct destination folders of MoveFile rows only: three moves into
    /// E:\Sorted\M31 and two into E:\Sorted\M42 give Moves 5 and Groups 2. Removed, Duplicates and
    /// Folders count RemoveFile, TrashDuplicate and TrashFolder rows.
    /// </summary>
    private void UpdateStats()
    {
        var moves = _plan.Where(p => p.Kind == ActionKind.MoveFile).ToList();

        StatMoves.Text   = moves.Count.ToString("N0");
        StatGroups.Text  = moves.Select(m => Path.GetDirectoryName(m.Destination))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Count()
                                .ToString("N0");
        StatRemoved.Text = _plan.Count(p => p.Kind == ActionKind.RemoveFile).ToString("N0");
        StatDupes.Text   = _plan.Count(p => p.Kind == ActionKind.TrashDuplicate).ToString("N0");
        StatFolders.Text = _plan.Count(p => p.Kind == ActionKind.TrashFolder).ToString("N0");

        EmptyHint.Visibility = _plan.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Files is the row count; From folders counts distinct source folders without case.
    /// </summary>
    private void UpdateGatherStats()
    {
        GatherStatFiles.Text   = _gatherPlan.Count.ToString("N0");
        GatherStatFolders.Text = _gatherPlan.Select(p => Path.GetDirectoryName(p.Source))
                                            .Distinct(StringComparer.OrdinalIgnoreCase)
                                            .Count()
                                            .ToString("N0");

        GatherEmptyHint.Visibility = _gatherPlan.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Called from every run's finally. Disposing and nulling the token source makes Stop a no-op
    /// until the next run creates one.
    /// </summary>
    private void EndRun()
    {
        _cts?.Dispose();
        _cts = null;
        SetBusy(false);
    }

    /// <summary>
    /// One switch for the whole window: start and undo buttons follow busy, and each apply button
    /// comes back only if its list still has rows. The status bar Stop shows only when busy and
    /// stoppable, and its IsEnabled is reset because Stop_Click disables it.
    /// </summary>
    private void SetBusy(bool busy, bool canStop = false)
    {
        _busy               = busy;

        Busy.IsIndeterminate = busy;
        StopBtn.Visibility   = busy && canStop ? Visibility.Visible : Visibility.Collapsed;
        StopBtn.IsEnabled    = true;

        StopSortBtn.IsEnabled   = busy;
        StopGatherBtn.IsEnabled = busy;
        StopRmBtn.IsEnabled     = busy;

        RmFindBtn.IsEnabled  = !busy;
        RmUndoBtn.IsEnabled  = !busy;
        RmApplyBtn.IsEnabled = !busy && _rmPlan.Count > 0;

        AnalyzeBtn.IsEnabled = !busy;
        UndoBtn.IsEnabled    = !busy;
        ApplyBtn.IsEnabled   = !busy && _plan.Count > 0;

        GatherFindBtn.IsEnabled  = !busy;
        GatherUndoBtn.IsEnabled  = !busy;
        GatherApplyBtn.IsEnabled = !busy && _gatherPlan.Count > 0;

        // "Working..." fills only a blank status line, so an earlier message is kept until
        // progress reports replace it.
        if (busy && StatusText.Text.Length == 0) StatusText.Text = "Working...";
    }

    /// <summary>
    /// Shows at most 15 lines and a remainder: 20 errors give 15 lines and "…and 5 more.". The box
    /// has no owner window.
    /// </summary>
    private static void ShowErrors(List<string> errors)
    {
        string body = string.Join("\n", errors.Take(15));
        if (errors.Count > 15) body += $"\n…and {errors.Count - 15} more.";

        System.Windows.MessageBox.Show(body, "Some items could not be processed");
    }
}
