using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelleno.CodeIntelligence.Gui.Engine;
using Pelleno.CodeIntelligence.Gui.Views;
using Microsoft.Win32;

namespace Pelleno.CodeIntelligence.Gui;

public partial class MainWindow : Window
{
    // Bounded log buffer. The box used to grow without limit, and a diagnostic run over ~1500 apps
    // dumps enough text to make the window unworkable. Keep full history for the session, display a
    // recent window, and say so -- nothing is lost from the run, only from this view.
    private const int MaxLogEntries = 20000;
    /// <summary>
    /// Once the buffer passes MaxLogEntries it is cut back to this many, not to the maximum, so
    /// trims happen about once per 5000 new entries instead of on every line. Example: at 20001
    /// entries, 5001 of the oldest are dropped and 15000 remain.
    /// </summary>
    private const int KeepLogEntries = 15000;

    /// <summary>
    /// Full session history for the displayed window; only ever touched on the UI thread through
    /// the dispatcher in OnMessageLogged.
    /// </summary>
    private readonly List<LogEntry> _logEntries = new();
    /// <summary>
    /// Running totals for the whole session. They are not reduced when old entries are trimmed, so
    /// the counts can exceed what the box still shows.
    /// </summary>
    private int _warningCount;
    private int _errorCount;

    // Forgetting projects runs several awaits (site, shared cache, log) with no guard on its own;
    // without this a second click produces two dialogs and two logs of the same work.
    private bool _forgettingProjects;

    // The startup check and the explicit Help > Check for Updates can overlap: the startup one runs
    // on Loaded, so a manual check clicked early in a fresh process races it and would show a
    // duplicate "update available" prompt.
    private bool _updateCheckInProgress;

    // Remembers the log row's height across hide/show: hiding collapses the row to 0 so the other
    // tabs get the space back, and showing it again restores this height.
    private double _lastLogRowHeight = 220;

    /// <summary>
    /// Each static event subscription below is paired with an unsubscribe on Closed. Without that
    /// pairing, AppLog and AppState would keep this window alive and keep calling into a closed
    /// window.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        AppLog.MessageLogged += OnMessageLogged;
        Closed += (_, _) => AppLog.MessageLogged -= OnMessageLogged;

        // Run once before subscribing so the menus and title are right even when no change is ever
        // raised.
        RefreshToolsMenuState();
        AppState.Changed += RefreshToolsMenuState;
        Closed += (_, _) => AppState.Changed -= RefreshToolsMenuState;

        RefreshStatusBar();
        AppState.Changed += RefreshStatusBar;
        Closed += (_, _) => AppState.Changed -= RefreshStatusBar;

        RefreshLogCounts();

        RefreshEmptyState();

        // The start pane and the tab menu items depend on how many tabs are open, so both are
        // refreshed on every add, remove or clear of the tab collection.
        RefreshTabMenuState();
        ((INotifyCollectionChanged)MainTabControl.Items).CollectionChanged += (_, _) =>
        {
            RefreshEmptyState();
            RefreshTabMenuState();
        };

        // Wired here rather than in XAML so the code-behind owns the resulting Click logic, matching
        // the existing menu handlers' shape: the event carries no sender-specific information anyway,
        // so there is nothing to be gained by passing sender/e through.
        StartPane.OpenProjectRequested += () => OpenProject_Click(this, new RoutedEventArgs());
        // The returned task is not awaited. OpenProjectAsync reports its own failures through
        // message boxes and the log.
        StartPane.RecentProjectRequested += path => OpenProjectAsync(path);
        StartPane.ToolRequested += OpenToolTab;

        // Restored before the window is shown, so the log row does not appear at its XAML height
        // and then jump.
        RestoreLogPanel();
        SetupKeyboardShortcuts();
        RestoreWindowBounds();
        // Saved on Closing rather than Closed, while Left, Top and RestoreBounds still describe
        // the live window.
        Closing += (_, _) => SaveWindowBounds();

        RefreshLicenseState();

        // The look-up needs the network and on a flaky link can take a while; it is not awaited so
        // the window does not wait for it.
        _ = AttemptValidateAsync();

        // Work that shows dialogs or needs a rendered owner waits for Loaded. A dialog owned by a
        // window that is not yet shown would fail or appear behind it.
        Loaded += (_, _) =>
        {
            // This is checked again here, not reused from RefreshLicenseState, because the
            // background validation may have changed the answer in the meantime.
            if (!EngineApi.Licence.Check().IsValid)
            {
                ShowLicenseDialog();
            }

            // Both tasks are fire-and-forget. Each one catches or reports its own failures.
            _ = AttemptUpdateCheckAsync(silent: true);
            _ = DeleteLeftoverInstallersAsync();
            SelfDiagnostics.Start(Dispatcher);
        };
    }

    private void SetupKeyboardShortcuts()
    {
        RegisterShortcut(Key.O, ModifierKeys.Control, () => OpenProject_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.L, ModifierKeys.Control, () =>
        {
            // A key binding does not toggle a checkable menu item the way a click does, so the
            // check state is flipped here before the same handler runs.
            LogViewMenuItem.IsChecked = !LogViewMenuItem.IsChecked;
            LogViewMenuItem_Click(this, new RoutedEventArgs());
        });
        // The main keyboard keys and the numeric keypad keys are both bound, so zoom works from
        // either.
        RegisterShortcut(Key.OemPlus,  ModifierKeys.Control, () => ZoomIn_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.Add,      ModifierKeys.Control, () => ZoomIn_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.OemMinus, ModifierKeys.Control, () => ZoomOut_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.Subtract, ModifierKeys.Control, () => ZoomOut_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.D0,       ModifierKeys.Control, () => ResetZoom_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.NumPad0,  ModifierKeys.Control, () => ResetZoom_Click(this, new RoutedEventArgs()));
        // This shortcut is gated on the menu item, which is enabled only while a Sweep tab exists.
        RegisterShortcut(Key.F,        ModifierKeys.Control, () => FindOnPage_Click(this, new RoutedEventArgs()), () => FindOnPageMenuItem.IsEnabled);

        // F5-F9 and Ctrl+F10, mapped to the Tools menu. Each is guarded by the same menu item's
        // IsEnabled so a shortcut pressed before a project is open does nothing.
        RegisterShortcut(Key.F5,  ModifierKeys.None,    () => Sweep_Click(this, new RoutedEventArgs()),                  () => SweepMenuItem.IsEnabled);
        RegisterShortcut(Key.F6,  ModifierKeys.None,    () => SweepStalenessCheck_Click(this, new RoutedEventArgs()),    () => SweepStalenessCheckMenuItem.IsEnabled);
        RegisterShortcut(Key.F7,  ModifierKeys.None,    () => CompileDiagnostics_Click(this, new RoutedEventArgs()),     () => CompileDiagnosticsMenuItem.IsEnabled);
        RegisterShortcut(Key.F8,  ModifierKeys.None,    () => ExtractMicrosoftSource_Click(this, new RoutedEventArgs()), () => ExtractMicrosoftSourceMenuItem.IsEnabled);
        RegisterShortcut(Key.F9,  ModifierKeys.None,    () => AnalysisTasks_Click(this, new RoutedEventArgs()),          () => AnalysisTasksMenuItem.IsEnabled);
        RegisterShortcut(Key.F10, ModifierKeys.Control, () => BcSetup_Click(this, new RoutedEventArgs()),                () => BcSetupMenuItem.IsEnabled);

        // Ctrl+Shift+L/U/A -- the license, update and about entries of the Help menu.
        RegisterShortcut(Key.L, ModifierKeys.Control | ModifierKeys.Shift, () => ViewLicenseStatus_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.U, ModifierKeys.Control | ModifierKeys.Shift, () => CheckForUpdates_Click(this, new RoutedEventArgs()));
        RegisterShortcut(Key.A, ModifierKeys.Control | ModifierKeys.Shift, () => About_Click(this, new RoutedEventArgs()));

        RegisterShortcut(Key.F1, ModifierKeys.None, () => Help_Click(this, new RoutedEventArgs()));
    }

    // Last size/position the user left the window at, restored on startup so the GUI comes back
    // looking the way it was, not at the 1500x900 default every time. Window.RestoreBounds, not
    // Width/Height, is what we save at shutdown when the window is not in its normal state: it is the
    // un-maximized size, which is the only way a maximized window can remember its "normal" size.
    private void RestoreWindowBounds()
    {
        // Sizes below 400x300 are ignored and the XAML default is kept, so a corrupt or tiny saved
        // value cannot produce an unusable window.
        var ws = EngineApi.Settings.Load();

        if (ws.WindowWidth is { } w && ws.WindowHeight is { } h && w >= 400 && h >= 300)
        {
            Width = w;
            Height = h;
        }

        // Width and Height are already restored at this point, so the on-screen test uses the size
        // the window will actually have.
        if (ws.WindowLeft is { } l && ws.WindowTop is { } t)
        {
            // A saved position can be off the current virtual screen if a monitor was removed;
            // only restore it when at least part of the window would be reachable.
            bool onScreen =
                l + Width > SystemParameters.VirtualScreenLeft &&
                l < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
                t + Height > SystemParameters.VirtualScreenTop &&
                t < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
            if (onScreen)
            {
                // Manual must be set, or CenterScreen from the XAML overrides Left and Top.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = l;
                Top = t;
            }
        }

        if (ws.WindowMaximized == true)
        {
            // Maximizing is applied last so the normal bounds set above become what RestoreBounds
            // reports when the window is later un-maximized.
            WindowState = WindowState.Maximized;
        }
    }

    private void SaveWindowBounds()
    {
        // RestoreBounds also covers the minimized state, so closing while minimized does not save
        // the minimized geometry.
        var rect = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;

        // Load-then-with keeps every unrelated setting. Saving a fresh settings object would wipe
        // them.
        var previous = EngineApi.Settings.Load();
        EngineApi.Settings.Save(previous with
        {
            WindowLeft = rect.Left,
            WindowTop = rect.Top,
            WindowWidth = rect.Width,
            WindowHeight = rect.Height,
            WindowMaximized = WindowState == WindowState.Maximized
        });
    }

    // ---- Licensing ---------------------------------------------------------------------------

    private void RefreshLicenseState()
    {
        // This runs only the local check. Partner validation happens separately in
        // AttemptValidateAsync.
        var check = EngineApi.Licence.Check();
        if (check.IsValid)
        {
            AppLog.Info($"Licensed to {check.Licensee} (license ends {check.TermText}).");
        }
        else
        {
            AppLog.Warn(check.FailureText + " Use Help > License to install one.");
        }
    }

    /// <summary>
    /// Shown at startup when <see cref="EngineApi.Licence"/> refuses to run, so the customer can install
    /// a license file without needing to know where one lives on disk; also reachable any time from the
    /// Help menu. Re-reads everything from scratch next time it is called -- nothing is cached here.
    /// </summary>
    private void ShowLicenseDialog()
    {
        new LicenseDialog { Owner = this }.ShowDialog();
        RefreshLicenseState();
    }

    /// <summary>
    /// Checks the partner subscription in the background, once at start-up. Only a successful
    /// validation is reported; any other answer is left alone, and an exception is logged rather
    /// than shown, so a network outage never stops the tool from running.
    /// </summary>
    private async Task AttemptValidateAsync()
    {
        try
        {
            // Task.Run moves any synchronous part of ValidateAsync off the UI thread. The
            // continuation comes back to the UI thread, so the log and refresh that follow are
            // safe.
            var result = await Task.Run(() => EngineApi.Licence.ValidateAsync(60));
            // Any status other than Validated is silently ignored by design. Only the exception path is
            // logged.
            if (result.Status != EngineProtocol.Views.PartnerValidationStatusView.Validated)
            {
                return;
            }

            AppLog.Info("License validated for partner subscription.");
            RefreshLicenseState();
        }
        catch (Exception ex)
        {
            // Logged rather than lost into an unobserved faulted task.
            AppLog.Warn($"Background license validation failed: {ex.GetType().Name}: {ex.Message}");
        }
    }


    // ---- Update check ------------------------------------------------------------------------

    /// <summary>
    /// Asks the update check for the latest released version. Checks at most one at a time, even when
    /// the silent startup check and a manual one are in flight together.
    /// </summary>
    /// <param name="silent">true = startup check; no news and offline both say nothing so nobody is
    /// blocked from working. false = Help > Check for Updates, which always gives an answer.</param>
    private async Task AttemptUpdateCheckAsync(bool silent)
    {
        // A plain bool works as the guard because every caller is on the UI thread. The flag is
        // set before the first await, so a second call always sees it.
        if (_updateCheckInProgress)
        {
            return;
        }
        _updateCheckInProgress = true;
        try
        {
            await AttemptUpdateCheckCoreAsync(silent);
        }
        finally
        {
            // The flag is reset even when the check throws, or no later check could ever run.
            _updateCheckInProgress = false;
        }
    }

    private async Task AttemptUpdateCheckCoreAsync(bool silent)
    {
        // GetExecutingAssembly() rather than the entry assembly happens to be the same thing today,
        // but the whole point of a check like this is that it identifies what is running -- keep it
        // on the assembly that is certainly the one whose Version this returns.
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        var result = await EngineApi.Updates.CheckAsync(current, 60);

        if (result.Status == EngineProtocol.Views.UpdateCheckStatusView.UpdateAvailable)
        {
            // A version someone chose "don't remind me" on stays silent at startup. Manual checks
            // always show it regardless -- that is an explicit request for news.
            if (silent && result.Update!.Version == EngineApi.Settings.Load().SkippedUpdateVersion)
            {
                AppLog.Info("Update available (v" + result.Update.Version + ") but skipped -- \"don't remind me\" is set for this version.");
                return;
            }
            AppLog.Info("Update available: v" + result.Update!.Version + ".");
            // ShowDialog blocks here while the in-progress flag is still set, so a manual check
            // during the prompt is dropped instead of opening a second prompt.
            new UpdateAvailableWindow(result.Update, current) { Owner = this }.ShowDialog();
            return;
        }

        // A silent check ends here for both "no update" and "couldn't check". Only the manual path
        // tells them apart.
        if (silent)
        {
            return; // nags no one when things are fine.
        }

        if (result.Status == EngineProtocol.Views.UpdateCheckStatusView.UpToDate)
        {
            MessageBox.Show(this, "You're running the latest version.", "Check for Updates",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(this, "Couldn't check for updates right now. Try again later.",
                "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Help > Check for Updates.</summary>
    private void CheckForUpdates_Click(object sender, RoutedEventArgs e) =>
        _ = AttemptUpdateCheckAsync(silent: false);

    /// <summary>
    /// Sweeps up installers a finished or abandoned update left behind in the temp folder.
    /// Runs at startup: the update window that produced them is gone, its process has exited,
    /// and nothing else after that will look -- so a swap that failed late, or an update the
    /// customer then decided against, otherwise survives in Temp forever.
    /// </summary>
    private static async Task DeleteLeftoverInstallersAsync()
    {
        try
        {
            // The count is the number of installer files removed. Zero is logged as nothing.
            int removed = await Task.Run(
                () => EngineApi.Updates.DeleteLeftoversAsync(Path.GetTempPath()));
            if (removed > 0)
            {
                AppLog.Info($"Removed {removed} leftover update installer(s) from the temp folder.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An installer still in use or a locked file: harmless, it is retried on the next start.
            AppLog.Warn($"Couldn't clear leftover update installers: {ex.Message}");
        }
    }

    private void FindOnPage_Click(object sender, RoutedEventArgs e)
    {
        // The Sweep page's Find box IS this command -- Ctrl+F only opens and focuses it there,
        // rather than competing with it for a window to search in instead.
        var sweepTab = MainTabControl.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag as string == "Sweep");
        if (sweepTab?.Content is not SweepView sweep)
        {
            return;
        }
        MainTabControl.SelectedItem = sweepTab;
        sweep.StartFindOnPage();
    }

    private void RefreshTabMenuState()
    {
        int tabCount = MainTabControl.Items.Count;
        // Find only works on a Sweep tab, so it is enabled only when one exists, not whenever any
        // tab is open.
        FindOnPageMenuItem.IsEnabled = MainTabControl.Items.OfType<TabItem>().Any(t => t.Tag as string == "Sweep");
        CloseTabMenuItem.IsEnabled = tabCount > 0;
        NextTabMenuItem.IsEnabled = tabCount > 1;
        PreviousTabMenuItem.IsEnabled = tabCount > 1;
    }

    /// <summary>
    /// Ctrl+Tab / Ctrl+Shift+Tab next/previous tab, Ctrl+W close, and Ctrl+1..9 direct select --
    /// done here rather than as key bindings because each depends on the tabs currently open.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The base call comes first, and anything it marks Handled is left alone. That way a
        // focused control that consumes these keys keeps them.
        base.OnPreviewKeyDown(e);
        if (e.Handled)
        {
            return;
        }

        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        if (!ctrl)
        {
            return;
        }

        // The Tab and W checks use the menu items' enabled state, so these keys follow the same
        // rules as the menu: at least 2 tabs to cycle, at least 1 to close.
        if (e.Key == Key.Tab && NextTabMenuItem.IsEnabled)
        {
            CycleTab(isForward: !shift);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.W && CloseTabMenuItem.IsEnabled)
        {
            CloseTab_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // Both key ranges are contiguous in the Key enum, so subtraction gives a zero-based index.
        // Example: Ctrl+3 gives Key.D3 - Key.D1 = 2, the third tab. A number past the last tab is
        // not marked handled.
        int index = e.Key switch
        {
            >= Key.D1 and <= Key.D9 => e.Key - Key.D1,
            >= Key.NumPad1 and <= Key.NumPad9 => e.Key - Key.NumPad1,
            _ => -1
        };
        if (index >= 0 && index < MainTabControl.Items.Count)
        {
            SelectTab(index);
            e.Handled = true;
        }
    }

    private void NextTab_Click(object sender, RoutedEventArgs e) => CycleTab(isForward: true);
    private void PreviousTab_Click(object sender, RoutedEventArgs e) => CycleTab(isForward: false);

    private void CycleTab(bool isForward)
    {
        // A negative result from TabCycle.NextIndex means there is no move to make, and the
        // selection is left as it is.
        int next = TabCycle.NextIndex(MainTabControl.SelectedIndex, MainTabControl.Items.Count, isForward ? 1 : -1);
        if (next >= 0)
        {
            MainTabControl.SelectedIndex = next;
        }
    }

    private void SelectTab(int index)
    {
        if (index >= 0 && index < MainTabControl.Items.Count)
        {
            MainTabControl.SelectedIndex = index;
        }
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        if (MainTabControl.SelectedItem is TabItem tabItem)
        {
            CloseTab(tabItem);
        }
    }

    /// <summary>
    /// Logs how many crash or diagnostic reports have been written and opens the folder that
    /// holds them. Nothing is sent anywhere; opening the folder is the extent of what this does.
    /// </summary>
    private void OpenDiagnosticsFolder_Click(object sender, RoutedEventArgs e)
    {
        // The log message is written whether or not the folder then opens, so the path is always
        // recorded.
        var (folder, count) = DiagnosticFiles.Describe();
        AppLog.Info(
            count == 0
                ? $"No crash or diagnostic reports have been written on this machine. {folder} is where they appear."
                : $"{count} diagnostic report(s) to send, in {folder}.");

        ShellLauncher.TryOpen(this, folder, "the diagnostics folder");
    }

    // ---- Zoom (Ctrl+plus/minus/0) — forwards to the Sweep page, which is the one that does ----

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => FindSweepView()?.ZoomIn();
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => FindSweepView()?.ZoomOut();
    private void ResetZoom_Click(object sender, RoutedEventArgs e) => FindSweepView()?.ResetZoom();

    private SweepView? FindSweepView() =>
        MainTabControl.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag as string == "Sweep")?.Content as SweepView;

    // ---- Tool log — an operator-facing replacement for "just run it again and hope" ----

    private void OnMessageLogged(LogEntry entry)
    {
        // Messages can be logged from any thread; the log box is only touched on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            // Warnings and errors are counted even when the filter hides them, so the counts
            // always describe the whole run.
            _logEntries.Add(entry);
            if (entry.Level == LogLevel.Warning) _warningCount++;
            if (entry.Level == LogLevel.Error) _errorCount++;

            // A diagnostic run writes one line per object and can run to millions of lines; left
            // unbounded, the box this drives is what eventually stops the window responding at all.
            // Cut the buffer only when it overflows, then repaint once -- in-place append below keeps
            // the common case from re-rendering the whole buffer on every single line, which gets
            // progressively slower as the run goes on.
            if (_logEntries.Count > MaxLogEntries)
            {
                // Removing from the front keeps the newest entries. A full re-render is needed
                // because lines were removed from the top of the box.
                _logEntries.RemoveRange(0, _logEntries.Count - KeepLogEntries);
                RenderLog();
            }
            else if (IsShownInLog(entry))
            {
                LogTextBox.AppendText(entry.Text + Environment.NewLine);
                LogTextBox.ScrollToEnd();
            }

            RefreshLogCounts();

            // An Error is exactly when someone needs to read this instead of assuming nothing
            // happened -- bring the log up when it is hidden.
            if (entry.Level == LogLevel.Error && !LogViewMenuItem.IsChecked)
            {
                // The error forces the log panel open, and that choice is saved as the user's
                // setting through ApplyLogPanelVisibility.
                LogViewMenuItem.IsChecked = true;
                ApplyLogPanelVisibility();
            }
        });
    }

    /// <summary>
    /// Compared with != true because the checkbox's IsChecked is a nullable bool. An indeterminate
    /// or null state counts as unfiltered.
    /// </summary>
    private bool IsShownInLog(LogEntry entry) =>
        LogWarningsOnlyCheck.IsChecked != true || entry.Level != LogLevel.Info;

    private void RenderLog()
    {
        // A full rebuild is needed whenever the filter changes, because appended text cannot be
        // filtered in place.
        // Each entry ends with a newline, as appended ones do, so the next append starts its own line.
        LogTextBox.Text = string.Concat(
            _logEntries.Where(IsShownInLog).Select(e => e.Text + Environment.NewLine));
        LogTextBox.ScrollToEnd();
    }

    private void LogWarningsOnly_Click(object sender, RoutedEventArgs e)
    {
        RenderLog();
    }

    private void RefreshLogCounts()
    {
        var parts = new List<string>(2);
        if (_warningCount > 0) parts.Add($"{_warningCount} warning{(_warningCount == 1 ? "" : "s")}");
        if (_errorCount > 0) parts.Add($"{_errorCount} error{(_errorCount == 1 ? "" : "s")}");
        LogCountsText.Text = parts.Count == 0 ? "" : string.Join(", ", parts);

        StatusLogButton.Content = parts.Count == 0 ? "Log" : "Log: " + string.Join(", ", parts);
        // A new brush is created on every log message. The color order gives errors priority over
        // warnings.
        StatusLogButton.Foreground = _errorCount > 0
            ? new SolidColorBrush(Color.FromRgb(0xb3, 0x26, 0x1a))
            : _warningCount > 0
                ? new SolidColorBrush(Color.FromRgb(0x8a, 0x6d, 0x1f))
                : new SolidColorBrush(Color.FromRgb(0x66, 0x77, 0x88));
    }

    private void StatusLog_Click(object sender, RoutedEventArgs e)
    {
        // Already shown, and already the warnings-only filter: second click hides it
        // rather than re-arming the same filter, so there's always a way out of this.
        if (LogViewMenuItem.IsChecked && LogWarningsOnlyCheck.IsChecked == true)
        {
            LogViewMenuItem.IsChecked = false;
            ApplyLogPanelVisibility();
            return;
        }

        // RenderLog must run after the filter is turned on, or the box keeps showing the
        // unfiltered lines.
        LogWarningsOnlyCheck.IsChecked = true;
        RenderLog();
        LogViewMenuItem.IsChecked = true;
        ApplyLogPanelVisibility();
    }

    // ---- Project selection ----

    /// <summary>Empty-state version of "Open Project..." — same handler, reachable without first knowing the menu exists.</summary>
    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a BC project -- select its .code-workspace or app.json",
            Filter = "BC project (*.code-workspace, app.json)|*.code-workspace;app.json|Workspace (*.code-workspace)|*.code-workspace|App manifest (app.json)|app.json",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The project is the folder holding the picked file.
        var folderOfPicked = Path.GetDirectoryName(dialog.FileName);
        // A root path such as C:\ has no parent folder, so GetDirectoryName returns null for it.
        // Both null and empty are refused here.
        if (folderOfPicked is not { Length: > 0 })
        {
            MessageBox.Show(this, "That file has no containing folder, so there is no project to open.",
                "Open Project", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await OpenProjectAsync(folderOfPicked);
    }

    /// <summary>
    /// Opens a finished answer viewer's HTML file in one of its own WebView2 tabs. Deliberately not
    /// part of <see cref="OpenProjectAsync"/>: it reads no project and runs no analysis -- see
    /// <see cref="AnswerViewerFile"/> for which files are refused.
    /// </summary>
    private void OpenAnswerViewer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open an answer viewer file written by cci viewer",
            Filter = "Answer viewer (*.html)|*.html;*.htm|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The full path is what both the refusal check and the tab key use. The same file opened
        // by different relative spellings maps to one tab.
        var path = Path.GetFullPath(dialog.FileName);
        if (AnswerViewerFile.Refusal(path) is { } refusal)
        {
            MessageBox.Show(this, refusal, "Open Answer Viewer File", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Next to the licence file, not inside a project's folder, since this outlives any one
        // project (it is a plain file viewer, not project-scoped).
        var userDataFolder = Path.Combine(Path.GetDirectoryName(EngineApi.Licence.LicenseFilePath)!, "WebView2Data");
        var key = $"AnswerViewer:{path}";
        var header = "Answer: " + Path.GetFileName(path);
        ShowOrActivateTab(key, header, () => new AnswerViewerView(path, userDataFolder));
    }

    private async void OpenSweepArtifact_Click(object sender, RoutedEventArgs e)
    {
        // The project is checked before the file dialog opens, so the user is not asked to pick a
        // file that would then be refused.
        if (!RequireProjectForArtifact())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select a sweep artifact (registers.zip) or an unpacked sweep's current.txt",
            Filter = "Sweep artifact (registers.zip, current.txt)|*.zip;current.txt|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await OpenExternalSweepAsync(dialog.FileName);
    }

    /// <summary>
    /// Comparing against this project needs one to be selected: the sweep says what the project WAS,
    /// and its freshness check is measured against the project's current sources.
    /// </summary>
    private bool RequireProjectForArtifact()
    {
        if (AppState.ProjectRoot is not null)
        {
            return true;
        }

        MessageBox.Show(this,
            "Open the project this sweep is for first -- it is what the sweep is checked against for freshness.",
            "Open a project first", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void RecentSweepsMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        RecentSweepsMenuItem.Items.Clear();

        // Only sweeps that still exist, remembered for the project that is open now.
        var recent = AppState.ProjectRoot is not null
            ? EngineApi.Settings.RecentArtifactsFor(AppState.ProjectRoot).Where(a => File.Exists(a.Path)).ToList()
            : new List<EngineProtocol.Views.RecentArtifactView>();

        if (recent.Count == 0)
        {
            RecentSweepsMenuItem.Items.Add(new MenuItem { Header = "(none yet)", IsEnabled = false });
            return;
        }

        for (var i = 0; i < recent.Count; i++)
        {
            // Clicking an item reads its path back from Tag, so the label can differ from the
            // path.
            var path = recent[i].Path;
            // An unpacked sweep is remembered by its current.txt, which is a useless way to tell
            // releases apart -- show the sweep's own folder name instead.
            var label = Path.GetFileName(path).Equals("current.txt", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileName(Path.GetDirectoryName(path) ?? path)
                : Path.GetFileName(path);

            // The leading underscore makes the number an access key: _1 gives Alt+1. From the
            // tenth item on, the mnemonic is the first digit only.
            var item = new MenuItem { Header = $"_{i + 1} {label}", ToolTip = path, Tag = path };
            item.Click += RecentSweep_Click;
            RecentSweepsMenuItem.Items.Add(item);
        }
    }

    private async void RecentSweep_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.Tag is string path && RequireProjectForArtifact())
        {
            await OpenExternalSweepAsync(path);
        }
    }

    private async Task OpenExternalSweepAsync(string pathOrArchive)
    {
        // Failure text means a damaged artifact. Null failure text with opened false means nothing
        // recognisable was found at that path.
        var (opened, failure) = await AppState.TryOpenExternalSweepAsync(pathOrArchive);
        if (!opened)
        {
            // A damaged download and "no sweep there" are different remedies, so they are said
            // differently.
            var title = failure is not null ? "That artifact is damaged" : "No sweep there";
            var body = failure ?? "Pick the registers.zip a pipeline published, or -- if it is already unpacked " +
                "-- the current.txt inside its registers folder.";

            var detail = failure is not null
                ? body + Environment.NewLine + Environment.NewLine +
                  "Download it again -- what arrived is not what was published."
                : body;

            MessageBox.Show(this, pathOrArchive + Environment.NewLine + Environment.NewLine + detail,
                title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The project is read again after the await, because it could have changed while the sweep
        // was opening.
        var project = AppState.ProjectRoot;
        if (project is not null)
        {
            EngineApi.Settings.RecordRecentArtifact(project, pathOrArchive);
        }

        var unpackWarning = EngineApi.Project.UnpackSettingWarning(pathOrArchive);
        if (!string.IsNullOrEmpty(unpackWarning))
        {
            AppLog.Warn(unpackWarning);
        }

        AppLog.Info(
            $"Reading a sweep from {AppState.ExternalRegistersRoot} (produced elsewhere; " +
            "this project's own sweeps are untouched).");
    }

    private void CloseSweepArtifact_Click(object sender, RoutedEventArgs e)
    {
        AppState.CloseExternalSweep();
        AppLog.Info("Back to this project's own sweep.");
    }

    // ---- Recent projects ----

    private void RecentProjectsMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        RecentProjectsMenuItem.Items.Clear();
        // Projects whose folder no longer exists are hidden from the menu but stay in the stored
        // list.
        var recent = EngineApi.Settings.Load().RecentProjects?.Where(Directory.Exists).ToList() ?? new List<string>();
        if (recent.Count == 0)
        {
            RecentProjectsMenuItem.Items.Add(new MenuItem { Header = "(none yet)", IsEnabled = false });
            return;
        }

        for (int i = 0; i < recent.Count; i++)
        {
            var path = recent[i];
            var item = new MenuItem { Header = $"_{i + 1} {Path.GetFileName(path)}", ToolTip = path, Tag = path };
            item.Click += RecentProject_Click;
            RecentProjectsMenuItem.Items.Add(item);
        }

        // Lets the list, and what is stored for each project on it, be forgotten.
        RecentProjectsMenuItem.Items.Add(new Separator());
        var clear = new MenuItem
        {
            Header = "_Clear history...",
            ToolTip = "Forget these projects: delete the analysis stored for each of them, close " +
                      "the open project, then empty the list."
        };
        clear.Click += ClearRecentHistory_Click;
        RecentProjectsMenuItem.Items.Add(clear);
    }

    /// <summary>
    /// Tools > Clear caches: describes the shared analysis cache and the artifact cache, asks, then
    /// empties both. Refused while a sweep is running, since that sweep is filling the cache.
    /// </summary>
    private async void ClearCaches_Click(object sender, RoutedEventArgs e)
    {
        // Described first, so the customer knows where each cache lives and how big it is before
        // being asked to clear it.
        var caches = await EngineApi.Caches.DescribeAsync();
        var analysis = caches.Analysis;
        var artifacts = caches.Artifacts;

        // When both caches are empty, the user gets an explanation instead of a yes/no prompt.
        if (analysis.Entries == 0 && artifacts.Entries == 0)
        {
            MessageBox.Show(this,
                $"Both caches are already empty.\n\n" +
                $"The analysis cache fills up as you sweep, at {analysis.Directory}.\n\n" +
                $"The artifact cache fills up when you open a published registers.zip, at {artifacts.Directory}.",
                "Clear caches", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The running-sweep check comes after the emptiness check, so an empty cache is reported
        // as empty even during a sweep.
        var sweep = FindSweepView();
        if (sweep is not null && sweep.IsSweeping)
        {
            MessageBox.Show(this,
                "A sweep is running and is filling the cache right now. Clear it once the sweep has finished.",
                "Clear caches", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The default button is No, so pressing Enter does not clear the caches.
        if (MessageBox.Show(
                this,
                $"Empty both shared caches?\n\n" +
                $"    Analysis: {analysis.Summary}\n" +
                $"    {analysis.Directory}\n\n" +
                $"    Artifacts: {artifacts.Summary}\n" +
                $"    {artifacts.Directory}\n\n" +

                $"Both are speed caches. The analysis cache holds analysis of AL objects, keyed by the source they were derived from, and is shared by every project swept on this computer; the artifact cache holds one unpacked copy of each published registers.zip you have opened. Emptying them costs one slower sweep per project and one re-unpack per archive. No report, sweep history or source code is affected.\n\n" +

                $"Entries unused for {caches.AnalysisRetentionDays} days (analysis) or " +
                $"{caches.ArtifactRetentionDays} days (artifacts) are removed automatically, so this is only worth " +
                $"doing to reclaim the space now.",
                "Clear caches", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var cleared = await EngineApi.Caches.ClearAllAsync();
        var analysisResult = cleared.Analysis;
        // Example: 52428800 bytes / 1024 / 1024 = 50.0 MB.
        double mb = analysisResult.BytesRemoved / 1024.0 / 1024.0;
        AppLog.Info($"Cleared analysis cache: {analysisResult.EntriesRemoved} entr(ies), {mb:N1} MB freed.");
        foreach (var f in analysisResult.Failures)
        {
            AppLog.Warn("  not removed -- " + f);
        }

        var artifactsResult = cleared.Artifacts;
        double mbArtifacts = artifactsResult.BytesRemoved / 1024.0 / 1024.0;
        AppLog.Info($"Cleared artifact cache: {artifactsResult.EntriesRemoved} archive(s), {mbArtifacts:N1} MB freed.");
        foreach (var f in artifactsResult.Failures)
        {
            AppLog.Warn("  not removed -- " + f);
        }

        int failures = analysisResult.Failures.Count + artifactsResult.Failures.Count;
        MessageBox.Show(
            this,
            failures == 0
                ? $"Cleared {analysisResult.EntriesRemoved:N0} entries and " +
                  $"{artifactsResult.EntriesRemoved:N0} unpacked archive(s), freeing {mb + mbArtifacts:N1} MB."
                : $"Cleared {analysisResult.EntriesRemoved:N0} entries and " +
                  $"{artifactsResult.EntriesRemoved:N0} unpacked archive(s), freeing {mb + mbArtifacts:N1} MB.\n\n" +
                  $"{failures} folder(s) could not be removed -- see the log. An archive still open elsewhere is " +
                  $"the usual cause; they are only cache files, and nothing else is affected.",
            "Clear caches", MessageBoxButton.OK, failures == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Forgets every project on the recent list: deletes the analysis stored for each of them,
    /// closes the open project and its tabs, then removes them from the list. Progress is shown on
    /// one "Clearing history" tab. Refused while a sweep is running.
    /// </summary>
    private async void ClearRecentHistory_Click(object sender, RoutedEventArgs e)
    {
        // This guard is needed because ForgetAsync can take a long time and the menu stays usable
        // while it runs.
        if (_forgettingProjects)
        {
            MessageBox.Show(this, "History is still being cleared. The Clearing history tab shows which project it is on.",
                "Clear history", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The list is read from storage, not from the menu, so projects whose folders no longer
        // exist are forgotten too.
        var recent = EngineApi.Settings.Load().RecentProjects?.ToList() ?? [];
        if (recent.Count == 0)
        {
            return;
        }

        var sweep = FindSweepView();
        if (sweep is not null && sweep.IsSweeping)
        {
            MessageBox.Show(this, "A sweep is running. Wait for it to finish before clearing history -- deleting a project's " +
                "stored analysis while it is being written would leave both half-done.",
                "Clear history", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var setupSweeps = EngineApi.Project.StoredSetupSweeps(recent);

        if (MessageBox.Show(
                this,
                $"Forget {recent.Count} project(s) and clear the list?\n\n" +
                string.Join("\n", recent.Select(p => "    " + p)) +
                "\n\n" +
                ClearHistoryView.SetupSweepsConfirmation(setupSweeps) +
                $"Their stored analysis is deleted from this computer -- registers, the generated report, " +
                $"sweep history, diagnostics and timings -- so reopening one sweeps it again from scratch, " +
                $"exactly as if it had never been opened here.\n\n" +
                $"The open project is closed and its tabs are shut.\n\n" +
                $"The projects' own source code is never touched: nothing is stored inside them.",
                "Clear history", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The flag is set only after the confirmation, so cancelling the dialog never blocks
        // OpenProjectAsync.
        _forgettingProjects = true;
        try
        {
            // On the UI thread, before anything below: that is the only thread that owns the Sweep
            // tab's cached site data.
            if (sweep is not null)
            {
                await sweep.ForgetCachedSiteDataAsync();
            }

            // Nothing below may run against a project being erased: the open one would be half gone.
            AppState.CloseProject();
            // Tabs are closed after CloseProject so no view works on a project that is no longer
            // open. The progress tab is then added to the emptied tab control.
            CloseAllTabs();

            // One page for the whole job.
            var progressView = (ClearHistoryView)ShowOrActivateTab("clear-history", "Clearing history",
                () => new ClearHistoryView());
            progressView.Begin(recent.Count);

            // Progress arrives through progressView.Report.
            var forgotten = await EngineApi.Project.ForgetAsync(recent, progressView.Report);

            var settings = EngineApi.Settings.Load();
            // The list is filtered against a fresh Load, so any project recorded while forgetting
            // was running is kept. The comparison ignores case, to match Windows paths.
            var remaining = (settings.RecentProjects ?? []).Where(p => !recent.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
            EngineApi.Settings.Save(settings with { RecentProjects = remaining });

            string summary = $"Cleared history: forgot {forgotten.Forgotten} project(s), " +
                $"{forgotten.NothingStored} had nothing stored, " +
                $"{forgotten.CacheEntriesRemoved} shared cache entries dropped.";
            AppLog.Info(summary);
            foreach (string f in forgotten.Failures)
            {
                AppLog.Warn("  not fully deleted -- " + f);
            }

            progressView.Finish(summary, forgotten.Failures, forgotten.SetupSweepsRemoved);

            if (forgotten.Failures.Count > 0)
            {
                MessageBox.Show(this, $"{forgotten.Failures.Count} folder(s) could not be fully deleted -- see the " +
                    "Clearing history tab for details. The projects are no longer treated as swept, so reopening them sweeps from scratch; the " +
                    $"leftover files are under:\n\n{EngineApi.Paths.OutputRoot()}",
                    "Clear history", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _forgettingProjects = false;
        }
    }

    private async void RecentProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.Tag is string folderPath)
        {
            await OpenProjectAsync(folderPath);
        }
    }

    private async Task OpenProjectAsync(string folderPath)
    {
        // Opening a project while Clear history is still deleting stored analysis would load state
        // for a project that is being erased.
        if (_forgettingProjects)
        {
            MessageBox.Show(this, "Clear history is still deleting stored analysis. Wait for it to finish before opening a project.",
                "Open Project", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // whyNot is used only when the check fails.
        var looksRight = EngineApi.Project.IsAlProjectFolder(folderPath, out var whyNot);
        if (!looksRight)
        {
            MessageBox.Show(this, $"{folderPath}\n\n{whyNot}",
                "Open Project", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reopening the project that is already open keeps its tabs; any other project starts
        // without the previous project's tabs.
        if (!IsTheOpenProject(folderPath))
        {
            // Tabs are closed before SelectProject, so old views are disposed while the old
            // project is still current.
            CloseAllTabs();
        }

        AppState.SelectProject(folderPath);
        AppLog.Info($"Project selected: {folderPath}");

        var config = AppState.ResolvedConfig;
        if (config is not null)
        {
            AppLog.Info($"  pelleno.config.json found ({config.ConfigPath}), enabled={config.Enabled}");
        }

        // The project is recorded only after it passes the folder check, so refused folders never
        // reach the recent list.
        EngineApi.Settings.RecordRecentProject(folderPath);

        var openSettings = EngineApi.Settings.Load();
        // Null settings fall back to sweep-on-open true and diagnostics-on-open false.
        bool sweepOnOpen = openSettings.SweepOnOpen ?? true;
        bool diagnosticsOnOpen = openSettings.DiagnosticsOnOpen ?? false;

        // The Sweep tab always opens, even when no sweep runs, so cached results have somewhere to
        // show.
        var sweep = (SweepView)ShowOrActivateTab("Sweep", "Sweep", () => new SweepView());

        var lastRoot = AppState.LastRegistersRoot;
        bool swept = false;
        bool projectChanged;

        if (lastRoot is null)
        {
            // Never swept here: there is nothing to compare against.
            projectChanged = true;
            if (sweepOnOpen)
            {
                await sweep.RunSweepAndSiteAsync();
                swept = true;
            }
        }
        else
        {
            EngineProtocol.Views.StalenessReportView? freshness = null;
            try
            {
                freshness = await EngineApi.Tools.CheckStalenessOnOpenAsync(lastRoot, AppState.ProjectRoot);
            }
            catch (Exception ex)
            {
                // A check that throws is treated as "changed": that is the only safe answer.
                AppLog.Warn($"Staleness check failed ({ex.Message}) -- treating as changed.");
            }

            // Only a report that completed and found no drift counts as fresh; a report that stopped
            // early proves nothing about the rest of the project.
            bool projectIsFresh = freshness is { DriftCount: 0, ExitReason: "all-fresh" };
            projectChanged = !projectIsFresh;

            if (projectIsFresh)
            {
                AppLog.Info("Project unchanged since last sweep -- using cached results.");
                sweep.HideStaleBanner();
            }
            else if (sweepOnOpen)
            {
                // The null-forgiving operator is unsafe when the check threw, because freshness is
                // still null there. In that case ShowStaleBanner receives null.
                sweep.ShowStaleBanner(freshness!);
            }
        }

        // A sweep run just now already produced diagnostics when the project's own config asks for
        // them; otherwise diagnostics run only when opted into and the project has changed.
        bool sweepRanDiagnostics = swept && AppState.ResolvedConfig?.Sweep.Diagnostics == true;
        // Example: diagnostics-on-open set, project changed, and no sweep produced diagnostics, so
        // they run. In any other combination the method returns here.
        if (!(diagnosticsOnOpen && projectChanged) || sweepRanDiagnostics)
        {
            return;
        }
        if (!EngineApi.Licence.Check().IsValid)
        {
            return;
        }

        // Opened with activate false so the Sweep tab stays in front while diagnostics run in the
        // background.
        var compileTab = (CompileDiagnosticsView)ShowOrActivateTab("CompileDiagnostics", "Compile Diagnostics", () => new CompileDiagnosticsView(), activate: false);
        await compileTab.RunDiagnosticsAsync();
    }

    private void LogViewMenuItem_Click(object sender, RoutedEventArgs e) => ApplyLogPanelVisibility();

    /// <summary>
    /// Hides the log and its splitter entirely (row heights 0, section collapsed) so every other tab
    /// really is given the rows back, and remembers the choice and the height for the next start.
    /// </summary>
    private void ApplyLogPanelVisibility()
    {
        bool visible = LogViewMenuItem.IsChecked;
        // The height is read only while the row is still shown, since a hidden row reports 0, and
        // that 0 would then be restored later.
        if (!visible && LogRow.ActualHeight > 0)
        {
            _lastLogRowHeight = LogRow.ActualHeight;
        }

        LogSection.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        LogSplitterRow.Height = visible ? GridLength.Auto : new GridLength(0);
        LogRow.Height = visible ? new GridLength(_lastLogRowHeight) : new GridLength(0);
        LogRow.MinHeight = visible ? 80 : 0;

        EngineApi.Settings.Save(EngineApi.Settings.Load() with
        {
            LogPanelVisible = visible,
            LogPanelHeight = _lastLogRowHeight
        });
    }

    private void RestoreLogPanel()
    {
        var settings = EngineApi.Settings.Load();
        // Stored heights outside 80 to 520 are ignored, and the 220 default stays. 80 matches the
        // row's MinHeight.
        if (settings.LogPanelHeight is { } height && height >= 80 && height <= 520)
        {
            _lastLogRowHeight = height;
        }

        LogViewMenuItem.IsChecked = settings.LogPanelVisible ?? false;
        bool visible = LogViewMenuItem.IsChecked;
        LogSection.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        LogSplitterRow.Height = visible ? GridLength.Auto : new GridLength(0);
        LogRow.Height = visible ? new GridLength(_lastLogRowHeight) : new GridLength(0);
        LogRow.MinHeight = visible ? 80 : 0;
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void RefreshToolsMenuState()
    {
        // A project root that is null or empty disables every project-bound tool. The keyboard
        // shortcuts follow, because they are gated on these items.
        bool hasProject = !string.IsNullOrEmpty(AppState.ProjectRoot);
        SweepMenuItem.IsEnabled = hasProject;
        SweepStalenessCheckMenuItem.IsEnabled = hasProject;
        CompileDiagnosticsMenuItem.IsEnabled = hasProject;
        ExtractMicrosoftSourceMenuItem.IsEnabled = hasProject;
        AnalysisTasksMenuItem.IsEnabled = hasProject;
        BcSetupMenuItem.IsEnabled = hasProject;
        ConnectAiClientMenuItem.IsEnabled = hasProject;
        OpenSweepArtifactMenuItem.IsEnabled = hasProject;
        RecentSweepsMenuItem.IsEnabled = hasProject;
        CloseSweepArtifactMenuItem.IsEnabled = AppState.IsExternalSweep;

        string external = AppState.IsExternalSweep ? "  --  reading a sweep from a pipeline" : "";
        var root = AppState.ProjectRoot;
        Title = root is not null
            ? ProjectStatus.ProjectName(root) + "  --  Pelleno Code Intelligence" + external
            : "Pelleno Code Intelligence" + external;
    }

    private void RefreshStatusBar()
    {
        var status = ProjectStatus.Describe();
        StatusProjectButton.Content = status.Headline;
        StatusProjectButton.ToolTip = status.Details;
        StatusExternalText.Visibility = AppState.IsExternalSweep ? Visibility.Visible : Visibility.Collapsed;
        StatusSiteText.Text = AppState.LastSiteDir is { } site ? "Report: " + site : "No report built yet";
        StatusSiteText.ToolTip = AppState.LastSiteDir;
    }

    private void StatusProject_Click(object sender, RoutedEventArgs e)
    {
        var status = ProjectStatus.Describe();
        string siteLine = AppState.LastSiteDir is { } site
            ? "\n\nReport site: " + site
            : "\n\nNo report has been built for this project yet.";
        MessageBox.Show(this, status.Details + siteLine, "Project", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void RefreshEmptyState()
    {
        StartPane.Visibility = MainTabControl.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenToolTab(string key)
    {
        switch (key)
        {
            case "Sweep":
                Sweep_Click(this, new RoutedEventArgs());
                break;
            case "SweepStaleness":
                SweepStalenessCheck_Click(this, new RoutedEventArgs());
                break;
            case "CompileDiagnostics":
                CompileDiagnostics_Click(this, new RoutedEventArgs());
                break;
            case "ExtractMicrosoftSource":
                ExtractMicrosoftSource_Click(this, new RoutedEventArgs());
                break;
            case "AnalysisTasks":
                AnalysisTasks_Click(this, new RoutedEventArgs());
                break;
            case "BcSetup":
                BcSetup_Click(this, new RoutedEventArgs());
                break;
        }
    }

    private void Sweep_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivateTab("Sweep", "Sweep", () => new SweepView());

    private void SweepStalenessCheck_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivateTab("SweepStaleness", "Staleness Check", () => new SweepStalenessView());

    private void CompileDiagnostics_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivateTab("CompileDiagnostics", "Compile Diagnostics", () => new CompileDiagnosticsView());

    private void ExtractMicrosoftSource_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivateTab("ExtractMicrosoftSource", "Extract Microsoft Source", () => new ExtractMicrosoftSourceView());

    private void AnalysisTasks_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivateTab("AnalysisTasks", "Analysis Tasks", () => new AnalysisTasksView());

    private void BcSetup_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivateTab("BcSetup", "BC Setup", () => new BcSetupView());

    private void FieldUse_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivateTab("FieldUse", "Field Use", () => new FieldUseView());

    /// <summary>
    /// Returns the tab registered under <paramref name="key"/>, creating it on first use. A tab whose
    /// content reports being busy shows a small progress bar in its header.
    /// </summary>
    private UserControl ShowOrActivateTab(string key, string header, Func<UserControl> createContent, bool activate = true)
    {
        foreach (var existing in MainTabControl.Items.OfType<TabItem>())
        {
            if (existing.Tag as string == key)
            {
                if (activate)
                {
                    MainTabControl.SelectedItem = existing;
                }
                // An existing tab's factory is never called. The caller gets the existing content
                // and must cast it to the same type it would have created.
                return (UserControl)existing.Content;
            }
        }

        var content = createContent();
        var tabItem = new TabItem { Tag = key, Content = content };
        // The close callback captures tabItem before Header is assigned. That is fine, because it
        // is only invoked on a click.
        var (headerPanel, progressBar) = BuildTabHeader(header, () => CloseTab(tabItem));

        if (content is IToolTabContent toolContent)
        {
            // Counted once per busy spell, so a repeated "busy" report is not counted twice.
            bool counted = false;
            // The progress bar follows every report, but the diagnostics counters only change on a
            // real transition, so WorkStarted and WorkEnded stay paired.
            toolContent.BusyChanged += isBusy =>
            {
                progressBar.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
                if (isBusy == counted)
                {
                    return;
                }
                counted = isBusy;
                if (isBusy)
                {
                    SelfDiagnostics.WorkStarted();
                }
                else
                {
                    SelfDiagnostics.WorkEnded();
                }
            };
        }

        tabItem.Header = headerPanel;
        MainTabControl.Items.Add(tabItem);
        if (activate)
        {
            MainTabControl.SelectedItem = tabItem;
        }
        return content;
    }

    private void CloseTab(TabItem tabItem)
    {
        // Only a Sweep tab that is still sweeping asks for confirmation. Other busy tabs close at
        // once.
        if (tabItem.Content is SweepView sweep && sweep.IsSweeping)
        {
            if (MessageBox.Show(this,
                    "A sweep is running in this tab.\n\nClose it and cancel the sweep? The previous report is kept -- nothing is replaced until a sweep finishes.",
                    "Sweep in progress", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }
            sweep.RequestCancel();
        }

        // The tab is removed before the content is disposed, so the control is no longer in the
        // visual tree when it is torn down.
        MainTabControl.Items.Remove(tabItem);
        (tabItem.Content as IDisposable)?.Dispose();
    }

    private static bool IsTheOpenProject(string folderPath)
    {
        var open = AppState.ProjectRoot;
        if (open is null)
        {
            return false;
        }

        try
        {
            // Full paths are compared ignoring case and trailing separators. Example: C:\P\ and
            // c:\p count as the same project.
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(open)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // A path that GetFullPath rejects is treated as a different project, which means tabs
            // are closed.
            return false;
        }
    }

    private void CloseAllTabs()
    {
        // The contents are captured before Clear, because clearing drops the only references to
        // the tab items.
        var contents = MainTabControl.Items.OfType<TabItem>().Select(t => t.Content).ToList();
        MainTabControl.Items.Clear();
        foreach (var content in contents)
        {
            (content as IDisposable)?.Dispose();
        }
    }

    private static (StackPanel Header, ProgressBar Progress) BuildTabHeader(string text, Action? onClose)
    {
        var progress = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 28,
            Height = 6,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(progress);

        if (onClose is not null)
        {
            var closeButton = new Button
            {
                Content = "✕",
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(8, 0, 0, 0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent
            };
            closeButton.Click += (_, _) => onClose();
            panel.Children.Add(closeButton);
        }

        return (panel, progress);
    }

    private void ViewLicenseStatus_Click(object sender, RoutedEventArgs e) => ShowLicenseDialog();

    private void Help_Click(object sender, RoutedEventArgs e) =>
        new HelpWindow { Owner = this }.ShowDialog();

    private void Documentation_Click(object sender, RoutedEventArgs e) =>
        new DocumentationWindow { Owner = this }.ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    private void ConnectAiClient_Click(object sender, RoutedEventArgs e) =>
        new McpSetupWindow { Owner = this }.ShowDialog();

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        var sweep = FindSweepView();
        var options = new OptionsWindow
        {
            Owner = this,
            SweepRunning = sweep is not null && sweep.IsSweeping
        };

        if (options.ShowDialog() == true && options.StorageChanged)
        {
            // Re-selecting the open project reloads its state from the new storage location; a sweep
            // read from a pipeline is left as it is.
            var root = AppState.ProjectRoot;
            if (root is not null && AppState.ExternalRegistersRoot is null)
            {
                AppState.SelectProject(root);
            }
        }
    }

    private void RegisterShortcut(Key key, ModifierKeys modifiers, Action execute, Func<bool>? canExecute = null)
    {
        // Each binding goes on the window, so it fires wherever focus is, unless a focused control
        // handles the key first.
        InputBindings.Add(new KeyBinding(new DelegateCommand(execute, canExecute), key, modifiers));
    }

    private sealed class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public DelegateCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // CanExecuteChanged relies on WPF's own requery events, so a canExecute that reads
            // menu IsEnabled is re-evaluated without explicit notification.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();
    }
}
