/*
 * Shows and edits the tool's saved options. The constructor loads settings from EngineApi.Settings
 * into checkboxes, parallelism combo boxes, the feed and dependency-source lists, and the
 * storage-folder boxes. Ok_Click checks the storage paths, refuses to move folders while
 * SweepRunning is set, then writes the edits over a freshly loaded copy of the settings. Feed
 * tokens are different: they are written to or deleted from EngineApi.Credentials as soon as their
 * buttons are pressed, and Cancel does not undo that. The caller sets SweepRunning when creating
 * the window and can read StorageChanged and DialogResult after it closes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// Analysis options and NuGet feeds.
/// </summary>
public partial class OptionsWindow : Window
{
    public OptionsWindow()
    {
        InitializeComponent();

        // Settings fields are nullable, so each control below takes the default on its right-hand
        // side when a field was never saved.
        var saved = EngineApi.Settings.Load();

        SweepOnOpenCheck.IsChecked = saved.SweepOnOpen ?? true;
        DiagnosticsOnOpenCheck.IsChecked = saved.DiagnosticsOnOpen ?? false;
        IncludeDependenciesCheck.IsChecked = saved.IncludeDependencies ?? true;
        AutoDownloadCheck.IsChecked = saved.AutoDownloadSymbols ?? true;
        ExtractMsCheck.IsChecked = saved.ExtractMicrosoftSource ?? false;
        McpEnabledCheck.IsChecked = saved.McpEnabled ?? true;

        // Describe turns the three saved parallelism settings into one ParallelismView, and both
        // loaders read from it. The combos therefore show the resolved values rather than the raw
        // stored strings.
        var resolved = EngineApi.Parallelism.Describe(
            saved.AugmentHelpers, saved.MaxHelpers, saved.MaxParallelApps);
        LoadAugmentHelpers(resolved);
        LoadLimits(resolved);

        foreach (var feed in saved.NuGetFeeds ?? Array.Empty<string>())
            FeedsList.Items.Add(feed);

        foreach (var source in saved.DependencySources ?? Array.Empty<string>())
            DependencySourcesList.Items.Add(source);

        StorageRootBox.Text = saved.StorageRoot ?? "";
        StorageTempBox.Text = saved.StorageTemp ?? "";
        // Called explicitly after both boxes are filled, so the effective-folder labels reflect
        // the saved root and temp values together.
        UpdateStorageEffective();

        // This only disables token entry. StoreTokenButton is also kept disabled by
        // FeedsList_SelectionChanged when credentials are unsupported.
        if (!EngineApi.Credentials.IsSupported)
        {
            TokenBox.IsEnabled = false;
            TokenStatusText.Text = "Credential Manager is unavailable on this platform.";
        }
    }

    private void LoadAugmentHelpers(Pelleno.CodeIntelligence.EngineProtocol.Views.ParallelismView parallelism)
    {
        // "Off" is the original behaviour: one application, one AL server.
        AugmentHelpersCombo.Items.Add(new ComboBoxItem { Content = "Off (one AL server per app)", Tag = "off" });
        AugmentHelpersCombo.Items.Add(new ComboBoxItem { Content = "Auto (as idle slots and memory allow)", Tag = "auto" });

        // Caps the numbered choices at one less than the core count, kept between 1 and 8. For
        // example, 16 cores gives 8, 4 cores gives 3, and a single core gives 1 instead of 0.
        var most = Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
        for (var i = 1; i <= most; i++)
            AugmentHelpersCombo.Items.Add(new ComboBoxItem
            {
                Content = $"At most {i}",
                Tag = i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            });

        // The specific number actually running, so the box never reads Off
        // when helpers are.
        var resolved = parallelism.AugmentHelpers;
        // The result is always a tag that was added above: "auto", "off", or a number from 1 to
        // most. Because of that, First always finds an item. A resolved count of 12 on a 16-core
        // machine is shown as "At most 8".
        var selected = parallelism.AugmentHelpersIsAuto ? "auto"
            : resolved <= 0 ? "off"
            : Math.Min(resolved, most).ToString(System.Globalization.CultureInfo.InvariantCulture);

        AugmentHelpersCombo.SelectedItem = AugmentHelpersCombo.Items.Cast<ComboBoxItem>()
            .First(i => (string)i.Tag! == selected);
    }

    private void LoadLimits(Pelleno.CodeIntelligence.EngineProtocol.Views.ParallelismView parallelism)
    {
        var cores = Environment.ProcessorCount;

        // Helpers allow up to one fewer than the cores, with at least 1. Parallel apps allow up to
        // every core. On 8 cores that gives 1 to 7 and 1 to 8 respectively.
        FillLimit(MaxHelpersCombo, "Auto (no limit beyond the AL servers at once)",
            most: Math.Max(1, cores - 1), resolved: parallelism.MaxHelpers);
        FillLimit(MaxParallelAppsCombo, $"Auto (one per core: {cores})",
            most: cores, resolved: parallelism.MaxParallelApps);
    }

    private static void FillLimit(System.Windows.Controls.ComboBox combo, string autoText, int most, int? resolved)
    {
        combo.Items.Add(new ComboBoxItem { Content = autoText, Tag = "auto" });
        for (var i = 1; i <= most; i++)
            combo.Items.Add(new ComboBoxItem { Content = $"At most {i}", Tag = i.ToString(System.Globalization.CultureInfo.InvariantCulture) });

        // Show what will actually run, so the box never reads Auto when it
        // is limiting.
        var selected = resolved is { } r ? Math.Min(r, most).ToString(System.Globalization.CultureInfo.InvariantCulture) : "auto";
        // A null resolved value selects Auto. Otherwise the count is clipped to most, so a larger
        // stored limit still selects the highest item.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag! == selected);
    }

    private string? SelectedFeed => FeedsList.SelectedItem as string;

    private void FeedsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = SelectedFeed;
        // The button needs both a selected feed and credential support, since StoreToken_Click
        // relies on both.
        StoreTokenButton.IsEnabled = selected is not null && EngineApi.Credentials.IsSupported;

        if (selected is null)
        {
            TokenStatusText.Text = "";
            return;
        }

        // Has is only called when credentials are supported, because the && stops at the first
        // false.
        TokenStatusText.Text = EngineApi.Credentials.IsSupported && EngineApi.Credentials.Has(selected)
            ? "A token is stored for this feed."
            : "No token stored for this feed (fine for a public feed).";
    }

    private void AddFeed_Click(object sender, RoutedEventArgs e)
    {
        var text = NewFeedBox.Text.Trim();
        // Blank or whitespace-only input is ignored. Surrounding spaces are trimmed, so " url "
        // and "url" count as the same entry.
        if (text.Length == 0) return;

        // Items.Contains compares strings exactly, so feeds differing only in case are kept as
        // separate entries. Dependency sources, by contrast, are compared ignoring case.
        if (!FeedsList.Items.Contains(text))
            FeedsList.Items.Add(text);

        NewFeedBox.Clear();
        // Selecting the feed raises FeedsList_SelectionChanged, which refreshes the token status
        // and the store button for it.
        FeedsList.SelectedItem = text;
    }

    private void RemoveFeed_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedFeed;
        if (selected is null) return;

        // The stored token is deleted right away, not when OK is pressed.
        if (EngineApi.Credentials.IsSupported)
            EngineApi.Credentials.Delete(selected);

        FeedsList.Items.Remove(selected);
    }

    private void StoreToken_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedFeed;
        if (selected is null || !EngineApi.Credentials.IsSupported) return;

        var token = TokenBox.Password;
        // An empty password box leaves any existing token untouched.
        if (string.IsNullOrEmpty(token))
        {
            TokenStatusText.Text = "Enter a token first.";
            return;
        }

        TokenStatusText.Text = EngineApi.Credentials.Set(selected, token)
            ? "Token stored in Windows Credential Manager."
            : "Could not store the token.";
        // The box is cleared whether Set succeeded or not, so the token does not stay on screen.
        TokenBox.Clear();
    }

    private void DependencySourcesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RemoveDependencySourceButton.IsEnabled = DependencySourcesList.SelectedItem is not null;
    }

    /// <summary>
    /// Folder holding dependency source.
    /// </summary>
    private void AddDependencySourceFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select a folder holding dependency source",
        };
        if (dialog.ShowDialog(this) == true)
            AddDependencySource(dialog.FolderName);
    }

    /// <summary>
    /// Zip archive of dependency source.
    /// </summary>
    private void AddDependencySourceArchive_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select a dependency source archive",
            Filter = "Source archives (*.zip)|*.zip|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) == true)
            AddDependencySource(dialog.FileName);
    }

    private void AddDependencySource(string path)
    {
        // The match ignores case. When a path is already listed, the existing entry keeps its
        // original casing and is simply selected.
        if (DependencySourcesList.Items.Cast<string>().FirstOrDefault(p =>
                string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            // Already there; select it rather than adding a duplicate.
            DependencySourcesList.SelectedItem = existing;
            return;
        }

        DependencySourcesList.Items.Add(path);
        DependencySourcesList.SelectedItem = path;
    }

    private void RemoveDependencySource_Click(object sender, RoutedEventArgs e)
    {
        if (DependencySourcesList.SelectedItem is string selected)
            DependencySourcesList.Items.Remove(selected);
    }

    /// <summary>
    /// True when saving changed the storage folders.
    /// </summary>
    public bool StorageChanged { get; private set; }

    private void StorageBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateStorageEffective();
    }

    /// <summary>
    /// Show what the typed value resolves to, as well as what an empty box
    /// falls back to, so moving the temp folder never reads as moving the
    /// whole tool.
    /// </summary>
    private void UpdateStorageEffective()
    {
        // The event can arrive while the window is still being constructed.
        if (StorageRootEffectiveText is null || StorageTempEffectiveText is null) return;

        // The folders each box resolves to: the typed path, or the default folder when the box is
        // empty.
        var (effectiveRoot, effectiveTemp) = StorageOptions.DescribeEffective(StorageRootBox.Text, StorageTempBox.Text);

        // Validate returns an error message or null. When there is an error, the label shows that
        // message instead of the resolved folder.
        StorageRootEffectiveText.Text = StorageOptions.Validate(StorageRootBox.Text, "storage folder") ?? effectiveRoot;
        StorageTempEffectiveText.Text = StorageOptions.Validate(StorageTempBox.Text, "temp folder") ?? effectiveTemp;
    }

    private void BrowseStorageRoot_Click(object sender, RoutedEventArgs e) =>
        Browse(StorageRootBox, "Select the folder for Pelleno's storage");

    private void BrowseStorageTemp_Click(object sender, RoutedEventArgs e) =>
        Browse(StorageTempBox, "Select the folder for Pelleno's temp files");

    // Empty is its own meaning (back to the default), so a specific reset is
    // worth more than a browse.
    private void DefaultStorageRoot_Click(object sender, RoutedEventArgs e) => StorageRootBox.Text = "";

    /// <summary>
    /// Clearing the box makes UpdateStorageEffective show the default folder that an empty value
    /// falls back to.
    /// </summary>
    private void DefaultStorageTemp_Click(object sender, RoutedEventArgs e) => StorageTempBox.Text = "";

    private void Browse(System.Windows.Controls.TextBox target, string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // Cancelling the dialog leaves the box unchanged.
        if (dialog.ShowDialog(this) == true)
            target.Text = dialog.FolderName;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Rejected before anything is written, so a bad path never produces a
        // half-applied options dialog.
        var rootError = StorageOptions.Validate(StorageRootBox.Text, "storage folder");
        var tempError = StorageOptions.Validate(StorageTempBox.Text, "temp folder");
        // If both paths are invalid, only the root error is shown. The temp error appears after
        // the root is fixed.
        if ((rootError ?? tempError) is { } pathError)
        {
            MessageBox.Show(this, pathError, "Options", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Refused while a sweep is writing to the current storage folders.
        if (SweepRunning && StorageOptions.WouldChange(StorageRootBox.Text, StorageTempBox.Text))
        {
            // WouldChange compares the typed boxes with the current folders. Leaving both boxes
            // unchanged lets the other options be saved during a sweep.
            MessageBox.Show(this,
                "A sweep is running and is writing to the current storage folders. "
                + "Change the storage or temp folder once it has finished; the other options can be "
                + "saved now if the folders are left as they were.",
                "Options", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The lists are saved in their displayed order.
        var feeds = FeedsList.Items.Cast<string>().ToList();
        var sources = DependencySourcesList.Items.Cast<string>().ToList();

        // Load-merge-save so a field this window does not edit survives the
        // write.
        var settings = EngineApi.Settings.Load() with
        {
            SweepOnOpen = SweepOnOpenCheck.IsChecked == true,
            DiagnosticsOnOpen = DiagnosticsOnOpenCheck.IsChecked == true,
            IncludeDependencies = IncludeDependenciesCheck.IsChecked == true,
            AutoDownloadSymbols = AutoDownloadCheck.IsChecked == true,
            ExtractMicrosoftSource = ExtractMsCheck.IsChecked == true,
            McpEnabled = McpEnabledCheck.IsChecked == true,
            AugmentHelpers = (AugmentHelpersCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto",
            MaxHelpers = (MaxHelpersCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto",
            MaxParallelApps = (MaxParallelAppsCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto",
            NuGetFeeds = feeds,
            DependencySources = sources,
        };

        // General settings are written before the storage folders. StorageOptions.Save is only
        // reached once validation and the sweep check above have passed.
        EngineApi.Settings.Save(settings);

        // StorageOptions.Save reports whether the folders changed. The caller reads that through
        // StorageChanged.
        StorageChanged = StorageOptions.Save(StorageRootBox.Text, StorageTempBox.Text);

        // Setting DialogResult to true is what lets a ShowDialog caller tell OK apart from Cancel,
        // where it stays unset.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// True while a sweep is running and writing to the current storage
    /// folders. The dialog refuses to move the folders then.
    /// </summary>
    public bool SweepRunning { get; init; }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Only the Ok_Click settings are discarded here. Token stores and deletions made while the
        // window was open stay in effect.
        Close();
    }
}
