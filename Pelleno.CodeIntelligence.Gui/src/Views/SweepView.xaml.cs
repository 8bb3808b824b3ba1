using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using Pelleno.CodeIntelligence.Gui.Engine;
using Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Gui.Views;

public partial class SweepView : UserControl, IToolTabContent, IDisposable
{
    private bool _coreReady; // WebView2 environment + controller are up
    /// <summary>
    /// Volatile because it is written from an engine callback and read on the UI thread.
    /// </summary>
    private volatile bool _siteRebuilding; // the current sweep's registers are in but the site folder isn't final yet (so a blocked navigation is "in progress", not "missing")
    private bool _sweepRunning; // selecting this tab must not navigate the shared browser away from the sweep's progress page
    private bool _showingNoReport; // last navigation was the inline "no report" page
    private bool _showingBusy;     // the inline "generating data" page is the current content
    private bool _busyNavPending;  // NavigateToString completion of that page, still to be swallowed
    private bool _sweepPreparing;   // sweep preparation is in flight; blocks re-entry before the sweep takes over
    /// <summary>
    /// Also gates the Sweep and Preprocessor Symbols buttons in RefreshFromState.
    /// </summary>
    private CancellationTokenSource? _sweepCts; // non-null exactly while a sweep is running; its Cancel button target

    // Watches the folder a live report is served from, so the viewer reloads when its files change.
    private FileSystemWatcher? _siteWatcher;
    private volatile bool _suppressSiteWatcher; // our own rewrites (sweep activity)
    private string? _watchedSiteDir;            // the directory currently behind _siteWatcher
    /// Coalesces a write burst into a single reload pass. Confined to the dispatcher thread.
    private readonly System.Windows.Threading.DispatcherTimer _reloadDebounceTimer;
    private bool _staleBannerRequested; // keeps the stale banner across refreshes
    public const string DefaultStaleBannerText = "Project changed since last sweep.";
    private const double ZoomStep = 0.1;
    private const double MinZoom = 0.25;
    private const double MaxZoom = 4.0;

    public event Action<bool>? BusyChanged;

    public SweepView()
    {
        InitializeComponent();

        _reloadDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        _reloadDebounceTimer.Tick += (_, _) =>
        {
            // One shot: stopped so it runs once for each burst, not every 600 ms.
            _reloadDebounceTimer.Stop();
            Navigate();
        };

        Loaded += async (_, _) =>
        {
            RefreshFromState();
            // Taken off first so a tab that is loaded again doesn't subscribe twice and refresh
            // twice for each change.
            AppState.Changed -= RefreshFromState;
            AppState.Changed -= Navigate;
            AppState.Changed += RefreshFromState;
            AppState.Changed += Navigate;
            // Navigate runs after the viewer is ready, since it does nothing before that.
            await EnsureCoreAsync();
            Navigate();
        };

        Unloaded += (_, _) =>
        {
            // Tabs come and go: a removed tab must stop listening for selection changes, and its view
            // (browser, WebView2 controller) must not outlive it in closures.
            AppState.Changed -= RefreshFromState;
            AppState.Changed -= Navigate;

            // Stop the debounce before disposing the watcher -- a tick landing after Dispose would otherwise
            // call Navigate() on a torn-down view.
            _reloadDebounceTimer.Stop();

            _siteWatcher?.Dispose();
            _siteWatcher = null;
            _watchedSiteDir = null;
        };
    }

    private void RefreshFromState()
    {
        // A running sweep keeps both buttons off, even when the state changes during it.
        SweepButton.IsEnabled = ProjectStatus.Describe().CanSweep
            && _sweepCts is null;

        PreprocessorSymbolsButton.IsEnabled = AppState.LastRegistersRoot is not null && _sweepCts is null;
        BaselineText.Text = BaselinePanelText(AppState.ResolvedConfig);
        StaleBanner.Visibility = _staleBannerRequested ? Visibility.Visible : Visibility.Collapsed;
        RefreshSiteStatus();
    }

    public static string StaleBannerTextFor(StalenessReportView? staleness)
    {
        // Only a "not-checked" result with at least one pinned app gets its own text; anything
        // else uses the default text.
        if (staleness is { ExitReason: "not-checked", PinnedNotChecked: { Count: > 0 } notChecked })
        {
            return $"Could not check {notChecked.Count} pinned dependency app(s): the pinned BC baseline is not on this machine. Re-sweep to restore it.";
        }

        return DefaultStaleBannerText;
    }

    public void ShowStaleBanner(StalenessReportView? staleness = null)
    {
        _staleBannerRequested = true;
        StaleBannerText.Text = StaleBannerTextFor(staleness);
        StaleBanner.Visibility = Visibility.Visible;
    }

    public void HideStaleBanner()
    {
        _staleBannerRequested = false;
        StaleBanner.Visibility = Visibility.Collapsed;
    }

    private async void StaleSweepNow_Click(object sender, RoutedEventArgs e)
    {
        await RunSweepAndSiteAsync();
    }

    private void StaleDismiss_Click(object sender, RoutedEventArgs e)
    {
        HideStaleBanner();
    }

    private void PreprocessorSymbols_Click(object sender, RoutedEventArgs e)
    {
        var projectRoot = AppState.ProjectRoot;
        var registersRoot = AppState.LastRegistersRoot;

        if (projectRoot is null || registersRoot is null)
        {
            return;
        }

        var owner = Window.GetWindow(this);
        var dialog = new PreprocessorSymbolsWindow(projectRoot, registersRoot)
        {
            Owner = owner,
        };

        // Only an accepted dialog marks the project stale.
        if (dialog.ShowDialog().GetValueOrDefault())
        {
            ShowStaleBanner();
        }
    }

    private void RefreshSiteStatus()
    {
        var siteDir = AppState.LastSiteDir;

        var indexPath = siteDir is null
            ? null
            : Path.Combine(siteDir, "index.html");

        var hasReport = indexPath is not null && File.Exists(indexPath);
        OpenInBrowserButton.IsEnabled = hasReport;

        // The watcher is rebuilt only when the folder really changes, since RefreshSiteStatus runs
        // on every state change.
        if (!string.Equals(siteDir, _watchedSiteDir, StringComparison.Ordinal))
        {
            _watchedSiteDir = siteDir;
            UpdateSiteWatcher(siteDir);
        }
    }

    private void UpdateSiteWatcher(string? siteDir)
    {
        _siteWatcher?.Dispose();
        _siteWatcher = null;

        // A missing folder leaves no watcher; once the same path exists it is not watched until
        // the path changes.
        if (siteDir is null || !System.IO.Directory.Exists(siteDir))
        {
            return;
        }

        var watcher = new FileSystemWatcher(siteDir)
        {
            IncludeSubdirectories = true,

            // FileName+LastWrite: report writes show up as file creates/renames and write-time changes.
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
        };

        watcher.Changed += OnSiteFilesChangedOnDisk;
        watcher.Created += OnSiteFilesChangedOnDisk;
        watcher.Renamed += OnSiteFilesChangedOnDisk;

        // Starts muted if a sweep is running, so the sweep's own writes don't trigger a reload.
        watcher.EnableRaisingEvents = !_suppressSiteWatcher;
        _siteWatcher = watcher;
    }

    /// The current project's sweep is running.
    public bool IsSweeping => _sweepRunning;

    private async Task EnsureCoreAsync()
    {
        if (_coreReady)
        {
            return;
        }

        if (!WebView2Availability.IsRuntimeInstalled())
        {
            AppLog.Error("Site preview needs the Microsoft Edge WebView2 Runtime, which isn't installed on this machine. Use \"Open in Browser\" instead, or install it from https://developer.microsoft.com/microsoft-edge/webview2/consumer/.");
            return;
        }

        try
        {
            // The viewer's data lives next to the licence file; if that has no folder part, the
            // Combine below throws and lands in the catch.
            var dataRoot = Path.GetDirectoryName(EngineApi.Licence.LicenseFilePath);
            Browser.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(dataRoot!, "WebView2Data"),
            };
            await Browser.EnsureCoreWebView2Async(null, null);
            // Set before the handlers are added and the zoom is restored, as ShowBusyPage below
            // needs it.
            _coreReady = true;
            Browser.CoreWebView2.NavigationCompleted += OnSiteNavigationCompleted;
            Browser.CoreWebView2.WebMessageReceived += OnSiteWebMessage;

            if (EngineApi.Settings.Load(null).SiteZoomFactor is { } zoom)
            {
                Browser.ZoomFactor = zoom;
            }

            Browser.ZoomFactorChanged += OnBrowserZoomFactorChanged;

            // A sweep can start while the viewer is still starting, and its busy page was skipped
            // then.
            if (_sweepRunning)
            {
                ShowBusyPage();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("WebView2 Runtime failed to initialize (" + ex.Message + ") -- use \"Open in Browser\" instead.");
        }
    }

    public void Navigate()
    {
        if (!_coreReady)
        {
            return;
        }

        if (_sweepRunning)
        {
            ShowBusyPage();
            return;
        }

        _showingBusy = false;
        var siteDir = AppState.LastSiteDir;

        var indexPath = siteDir is null
            ? null
            : Path.Combine(siteDir, "index.html");

        if (indexPath is null || !File.Exists(indexPath))
        {
            ShowNoReportPage();
            return;
        }

        _showingNoReport = false;
        // A file URI from the absolute path, so spaces and other special characters in it are
        // escaped.
        Browser.CoreWebView2.Navigate(new Uri(indexPath).AbsoluteUri);
    }

    private void OnBrowserZoomFactorChanged(object? sender, EventArgs e)
    {
        // Read and saved again on every zoom step, so settings changed elsewhere in the meantime
        // are kept.
        EngineApi.Settings.Save(EngineApi.Settings.Load(null) with { SiteZoomFactor = Browser.ZoomFactor }, null);
    }

    public void Dispose()
    {
        // Cancels a running sweep first, so its callbacks don't keep working against this disposed
        // view.
        RequestCancel();
        AppState.Changed -= RefreshFromState;
        AppState.Changed -= Navigate;
        _reloadDebounceTimer.Stop();
        _siteWatcher?.Dispose();
        _siteWatcher = null;

        // Handlers are only removed if initialisation got far enough to add them.
        if (_coreReady)
        {
            _coreReady = false;
            var core = Browser.CoreWebView2;

            if (core is not null)
            {
                core.NavigationCompleted -= OnSiteNavigationCompleted;
                core.WebMessageReceived -= OnSiteWebMessage;
            }

            Browser.ZoomFactorChanged -= OnBrowserZoomFactorChanged;
        }

        Browser.Dispose();
        GC.SuppressFinalize(this);
    }
}
