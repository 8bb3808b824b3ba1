using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

public partial class SweepView
{
    /// <summary>
    /// One bridge for every view; it checks each message against the repo root and site folder
    /// passed on that call.
    /// </summary>
    private static readonly SiteEditorBridge s_editorBridge = new(new ShellEditorLauncher());

    /// Shows the "no report" page in place of the project's report.
    public void ReleaseSite()
    {
        // Cleared so a later sweep's ShowBusyPage isn't skipped as already showing.
        _showingBusy = false;
        ShowNoReportPage();
    }

    /// Clears the viewer's cached copies of the previous report. Best effort.
    public async Task ForgetCachedSiteDataAsync()
    {
        // The report is swapped out first so the page being cleared isn't the one on screen.
        ReleaseSite();

        // Without a ready viewer there is no profile to clear, so this quietly does nothing.
        if (!_coreReady || Browser.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            await Browser.CoreWebView2.Profile.ClearBrowsingDataAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            AppLog.Warn("Could not clear the viewer's cached copies of the report (" + ex.Message + ").");
        }
    }

    private void ShowBusyPage()
    {
        // The busy page replaces the no-report page, so a later ShowNoReportPage must not skip
        // itself.
        _showingNoReport = false;

        if (!_coreReady || Browser.CoreWebView2 is null)
        {
            return;
        }

        // Showing the page twice would start a second NavigateToString whose completion nothing
        // expects.
        if (_showingBusy)
        {
            return;
        }

        _showingBusy = true;
        // OnSiteNavigationCompleted swallows exactly one completion while this is set; it must be
        // set before navigating.
        _busyNavPending = true;
        ShowInlinePage(SweepViewerPages.GeneratingData());
    }

    private void ShowNoReportPage()
    {
        // Skipping a repeat load keeps AppState.Changed storms from reloading the same status
        // page.
        if (_showingNoReport)
        {
            return;
        }

        _showingNoReport = true;
        // Without the "site" entitlement no report can exist, so the page explains the licence
        // instead.
        ShowInlinePage(EngineApi.Licence.HasEntitlement("site")
            ? SweepViewerPages.NoReport()
            : SweepViewerPages.NoSiteEntitlement());
    }

    /// Shows one of the two inline pages ("site not generated yet", "generating data"). A viewer that
    /// rejects the page load just keeps whatever is showing; the report can always be opened in a real browser.
    private void ShowInlinePage(string html)
    {
        if (!_coreReady || Browser.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            Browser.CoreWebView2.NavigateToString(html);
        }
        catch (InvalidOperationException ex)
        {
            // The busy page did not land, so the next ShowBusyPage must try again instead of
            // returning early.
            _showingBusy = false;
            AppLog.Warn("The viewer could not display its status page (" + ex.Message + ") -- use \"Open in Browser\" for the report.");
        }
    }

    /// Called after a sweep (even a failed/cancelled one) to give the sweep's short-lived garbage back
    /// quickly instead of leaving it resident.
    private static void ReclaimAfterSweep()
    {
        // Let the next full GC compact the LOH once; the blocking, compacting collection right after it
        // does the compaction.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // Aggressive mode also trims the GC's own caches; this blocks the UI thread for the length
        // of the collection.
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
    }

    /// Turns the site folder watcher on or off; while off, its change notifications are ignored.
    private void SetSiteWatcherEnabled(bool enabled)
    {
        // Set before touching the watcher, so events already queued on another thread are dropped
        // even if the set below throws.
        _suppressSiteWatcher = !enabled;

        // Copied once so a concurrent UpdateSiteWatcher swapping the field can't null it between
        // the check and the use.
        var watcher = _siteWatcher;

        if (watcher is null)
        {
            return;
        }

        try
        {
            watcher.EnableRaisingEvents = enabled;
        }
        catch (ObjectDisposedException)
        {
            // The watcher was replaced/disposed concurrently.
        }
        catch (FileNotFoundException)
        {
            // Its folder was deleted from outside between the check and the set.
        }
    }

    private void OnSiteFilesChangedOnDisk(object sender, FileSystemEventArgs e)
    {
        // Watcher events arrive on a thread-pool thread; the flag is volatile so this read sees
        // the latest value.
        if (_suppressSiteWatcher)
        {
            return;
        }

        MarshalDebouncedReload();
    }

    /// <summary>Restarts the debounce timer on the dispatcher, whichever thread the event arrived on.</summary>
    private void MarshalDebouncedReload()
    {
        // Stop then Start restarts the 600 ms interval, so a burst of writes ends in one Navigate
        // 600 ms after the last write.
        Dispatcher.BeginInvoke(() =>
        {
            _reloadDebounceTimer.Stop();
            _reloadDebounceTimer.Start();
        });
    }

    private void OpenInBrowser_Click(object sender, RoutedEventArgs e)
    {
        var siteDir = AppState.LastSiteDir;

        if (siteDir is null)
        {
            return;
        }

        var indexPath = Path.Combine(siteDir, "index.html");

        if (!File.Exists(indexPath))
        {
            return;
        }

        ShellLauncher.TryOpen(Window.GetWindow(this), indexPath, "the report in your browser");
    }

    private async void Sweep_Click(object sender, RoutedEventArgs e)
    {
        await RunSweepAndSiteAsync();
    }

    private void CancelSweep_Click(object sender, RoutedEventArgs e)
    {
        var cts = _sweepCts;

        // Cancelling twice would only rewrite the status text; a finished sweep has already
        // cleared the field.
        if (cts is null || cts.IsCancellationRequested)
        {
            return;
        }

        // Disabled until the finally block re-enables it, since cancel is only seen at the next
        // step boundary.
        CancelSweepButton.IsEnabled = false;
        ProgressStatusText.Text = "Cancelling -- finishing the current step...";
        AppLog.Info("Cancelling the sweep at the next step boundary.");
        cts.Cancel();
    }

    /// Closing the tab was asked for -- cancel the sweep without the user having to click anything first.
    public void RequestCancel()
    {
        var cts = _sweepCts;

        if (cts is null || cts.IsCancellationRequested)
        {
            return;
        }

        AppLog.Info("Cancelling the sweep -- its tab was closed.");
        cts.Cancel();
    }

    /// Runs the engine-owned sweep, then builds its site -- one button, both steps.
    /// The sweep's results are adopted only if the project is still the current one once they land.
    public async Task RunSweepAndSiteAsync()
    {
        var projectRoot = AppState.ProjectRoot;

        if (string.IsNullOrEmpty(projectRoot))
        {
            return;
        }

        // A pending "changed since last sweep" note is settled by any sweep.
        HideStaleBanner();

        if (!LicenseGateUi.EnsureLicensed(this))
        {
            return;
        }

        // If bc-iq is disabled for this project, treat the sweep button as a no-op for safety.
        if (AppState.ResolvedConfig is { Enabled: false })
        {
            AppLog.Info("bc-iq is disabled for this project (enabled=false) -- nothing to sweep.");
            return;
        }

        // Reentrancy guard: a second sweep on the same project while one is preparing would start a concurrent sweep.
        if (_sweepPreparing)
        {
            return;
        }

        // Cleared in finally so a refused or failed prepare does not lock the button for good.
        _sweepPreparing = true;
        SweepPlanView plan;
        try
        {
            plan = await EngineApi.Sweep.PrepareAsync(projectRoot, AppState.ExtractedSourceDir);
        }
        catch (LicenceRefusedException refusal)
        {
            ShowLicenceRefused(refusal);
            return;
        }
        finally
        {
            _sweepPreparing = false;
        }

        // A setup error means nothing was started, so no UI state below needs undoing.
        var bcSetupError = plan.BcSetupError;

        if (bcSetupError is not null)
        {
            AppLog.Error(bcSetupError);
            MessageBox.Show(
                Window.GetWindow(this),
                bcSetupError,
                "Invalid bc-setup.json",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        foreach (var line in plan.LogLines)
        {
            WriteLog(line);
        }

        SweepButton.IsEnabled = false;
        PreprocessorSymbolsButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        SweepProgressBar.Value = 0;
        SweepEtaText.Text = string.Empty;
        ProgressStatusText.Text = "Starting sweep...";
        ElapsedTimeText.Text = string.Empty;
        BusyChanged?.Invoke(true);

        // Let the progress panel show before the sweep starts.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

        var stopwatch = Stopwatch.StartNew();
        var succeeded = false;
        var cancelled = false;
        var promotedBeforeCancel = false;
        var siteBuildStarted = false;

        // Set before the buttons go live; CancelSweep_Click, RequestCancel and RefreshFromState
        // all key off this field.
        _sweepCts = new CancellationTokenSource();
        var cancellationToken = _sweepCts.Token;
        CancelSweepButton.IsEnabled = true;
        CancelSweepButton.Visibility = Visibility.Visible;

        _sweepRunning = true;
        // Reset so ShowBusyPage is not skipped by a busy page left over from before.
        _showingBusy = false;
        ShowBusyPage();

        // The sweep's own writes to the site folder must not reload an open page.
        SetSiteWatcherEnabled(false);

        try
        {
            // Worked out on the first adopt callback and reused, so every result of one run is
            // adopted together or none are.
            bool? stillCurrentProject = null;
            void AdoptAfterRun(SweepAdoptView adopt)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // Checked on the dispatcher when the result lands, not at start, so a project
                    // switch mid-sweep drops the results.
                    var currentProject = stillCurrentProject ??= AppState.ProjectRoot == projectRoot;

                    if (!currentProject)
                    {
                        // The user moved on; this background run's project no longer drives the UI.
                        return;
                    }

                    if (adopt.DiagnosticsSet)
                    {
                        AppState.LastDiagnosticsReport = adopt.Diagnostics;
                    }

                    if (adopt.RegistersRoot is { } registersRoot)
                    {
                        AppState.LastRegistersRoot = registersRoot;
                    }

                    if (adopt.SiteDir is { } siteDir)
                    {
                        AppState.LastSiteDir = siteDir;
                    }
                });
            }

            var outcome = await EngineApi.Sweep.RunAsync(
                plan.PlanId,
                message =>
                {
                    Dispatcher.BeginInvoke(() => { ProgressStatusText.Text = message; });
                    AppLog.Info(message);
                },
                line => Dispatcher.BeginInvoke(() => { ProgressStatusText.Text = line; }),
                progress => Dispatcher.BeginInvoke(() => ShowProgress(progress)),
                flags =>
                {
                    // Only a value that is present overwrites the last one, so a later flags call
                    // without Promoted keeps the earlier answer.
                    if (flags.Promoted.HasValue)
                    {
                        promotedBeforeCancel = flags.Promoted.Value;
                    }

                    if (flags.SiteBuildStarted == true)
                    {
                        // _siteRebuilding is volatile because this callback may run off the UI
                        // thread; the navigation handler reads it.
                        _siteRebuilding = true;
                        siteBuildStarted = true;
                    }
                },
                AdoptAfterRun,
                cancellationToken);

            if (outcome.ScopeRefusal is { } refusal)
            {
                AppLog.Error(refusal);
                MessageBox.Show(
                    Window.GetWindow(this),
                    refusal,
                    "Not covered by this licence",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // A scope refusal returns before succeeded is set, so the elapsed line reports a
                // failure.
                return;
            }

            succeeded = true;
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            // Both flags are whatever the engine had reported when the cancel landed.
            AppLog.Info(CancelledMessage(promotedBeforeCancel, siteBuildStarted));
        }
        catch (LicenceRefusedException refusal)
        {
            ShowLicenceRefused(refusal);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex.Message);
            MessageBox.Show(
                Window.GetWindow(this),
                ex.Message,
                "Sweep failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Cleared before Navigate so it loads the report instead of the busy page.
            _siteRebuilding = false;
            _sweepRunning = false;
            // Navigate below changes the page; a busy completion still pending must not be
            // swallowed in place of it.
            _busyNavPending = false;
            // Turned back on before the reload so later writes by hand reload the page again.
            SetSiteWatcherEnabled(true);
            Navigate();

            SweepButton.IsEnabled = true;
            // Based on the registers just adopted, which may be none after a failure.
            PreprocessorSymbolsButton.IsEnabled = AppState.LastRegistersRoot is not null;
            CancelSweepButton.Visibility = Visibility.Collapsed;
            CancelSweepButton.IsEnabled = true;
            _sweepCts?.Dispose();
            _sweepCts = null;
            ProgressPanel.Visibility = Visibility.Collapsed;
            BusyChanged?.Invoke(false);

            stopwatch.Stop();
            var elapsedText = TimeFormat.Elapsed(stopwatch.Elapsed);
            ElapsedTimeText.Text = cancelled
                ? "Sweep cancelled after " + elapsedText + ". " + CancelledMessage(promotedBeforeCancel, siteBuildStarted)
                : succeeded
                    ? "Last sweep completed in " + elapsedText + "."
                    : "Sweep failed after " + elapsedText + ".";
            AppLog.Info(cancelled
                ? "Sweep cancelled after " + elapsedText + "."
                : succeeded
                    ? "Sweep + site completed in " + elapsedText + "."
                    : "Sweep failed after " + elapsedText + ".");

            // Runs on every path, including failure and cancel.
            ReclaimAfterSweep();
        }
    }

    /// Logs a licence refusal and shows it in a dialog.
    private void ShowLicenceRefused(LicenceRefusedException refusal)
    {
        AppLog.Error(refusal.LogText ?? refusal.DialogText);
        MessageBox.Show(
            Window.GetWindow(this),
            refusal.DialogText,
            "License required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private static void WriteLog(SweepLogLineView line)
    {
        switch (line.Level)
        {
            case HostLogLevels.Warn:
                AppLog.Warn(line.Text);
                break;
            case HostLogLevels.Error:
                AppLog.Error(line.Text);
                break;
            default:
                AppLog.Info(line.Text);
                break;
        }
    }

    private void ShowProgress(SweepProgressView progress)
    {
        SweepProgressBar.Value = progress.Percent;

        if (progress.BarOnly)
        {
            // Words are left as they were.
            return; // mid-phase pulse: the bar moves so the sweep doesn't look frozen, the words hold still
        }

        // No remaining time and no baseline shows just the percentage; a baseline with no figure
        // yet shows "estimating...".
        string? eta = progress.RemainingSeconds is { } seconds
            ? FormatRemaining(TimeSpan.FromSeconds(seconds))
            : progress.HasBaseline
                ? "estimating..."
                : null;
        SweepEtaText.Text = eta is null ? $"{progress.Percent}%" : $"{progress.Percent}%  –  {eta}";
    }

    /// The baseline block of the panel, built by the engine, followed by the Setup Tracker export path.
    internal static string BaselinePanelText(ProjectConfigView? config, DateTimeOffset? now = null)
    {
        var text = EngineApi.Project.BaselinePanel(config?.ConfigDir, config?.Bc, now);

        if (config is not null)
        {
            var setupExportPath = config.SetupExportPath;
            // Always appended when there is a config, with "none set" in place of an empty path.
            text += Environment.NewLine
                  + "Setup Tracker export: " + (setupExportPath is { Length: > 0 } ? setupExportPath : "none set");
        }

        return text;
    }

    /// What the user needs to know after cancelling: the project state is unchanged, though the
    /// new sweep may have been promoted before the cancel landed (it's the current one then).
    /// <paramref name="siteBuildStarted"/> distinguishes "only the site is missing" from "the site
    /// was part-built when cancel landed" -- the case in which a view can show a mix of old and new pages.
    internal static string CancelledMessage(bool promoted, bool siteBuildStarted)
    {
        if (promoted)
        {
            return siteBuildStarted
                ? "The new sweep was already the current one, and its site was part-built -- some pages are from this sweep and some from the last. Re-run the sweep to rebuild it."
                : "The new sweep was already the current one; only its site is missing. Re-run the sweep, or build the site from the registers, to see it.";
        }

        return "The previous report is unchanged and still current.";
    }

    /// Friendly remaining-time text for the sweep progress line: "almost done" under 8s, rounded to
    /// 5s steps under a minute and to 15s steps above, so the number stops twitching every tick.
    private static string FormatRemaining(TimeSpan remaining)
    {
        static int RoundTo(int value, int step) => (int)Math.Round(value / (double)step) * step;

        // E.g. 7.4s rounds to 7 and shows "almost done"; 57s rounds to 55 and shows "~55s left".
        var totalSeconds = (int)Math.Round(remaining.TotalSeconds);

        if (totalSeconds < 8)
        {
            return "almost done";
        }

        // 58s would round to 60; the second test sends it to the minute form, "~1 min left",
        // instead of "~60s left".
        if (totalSeconds < 60 && RoundTo(totalSeconds, 5) < 60)
        {
            return $"~{RoundTo(totalSeconds, 5)}s left";
        }

        var minutes = totalSeconds / 60;
        // E.g. 173s is 2 min and 53s; 53 rounds to 60, so it carries to "~3 min left". 143s gives
        // 2 min and 15s, "~2m 15s left".
        var seconds = RoundTo(totalSeconds % 60, 15);

        if (seconds is 60)
        {
            minutes++;
            seconds = 0;
        }

        return seconds is 0
            ? $"~{minutes} min left"
            : $"~{minutes}m {seconds}s left";
    }

    private void OnSiteWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var outcome = s_editorBridge.Handle(
                e.WebMessageAsJson,
                e.Source,
                AppState.ResolvedConfig?.RepoRoot ?? AppState.ProjectRoot,
                AppState.LastSiteDir);

            // Refused links are only logged; nothing is shown to the user.
            if (!outcome.Opened)
            {
                AppLog.Error("Site source link refused: " + outcome.Refusal);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Error("Could not open the source file: " + ex.Message);
        }
    }

    private void OnSiteNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_sweepRunning)
        {
            // This is the completion of our own busy page; any other completion while sweeping is
            // the user going somewhere else, and the busy page is put back.
            if (_busyNavPending)
            {
                _busyNavPending = false;
                return;
            }

            _showingBusy = false;
            ShowBusyPage();
            return;
        }

        // OperationCanceled is a navigation replaced by a newer one, not a missing page.
        if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            return;
        }

        var reason = _siteRebuilding
            ? "The current sweep is rebuilding the site, so this page isn't written yet. It'll reload automatically when the sweep finishes."
            : "This page isn't available -- it may have been removed or renamed by the last sweep. Use the header's Home or Back button.";
        Browser.CoreWebView2.NavigateToString(
            "<!doctype html><html><head><meta charset=\"utf-8\"></head><body style=\"font-family:'Segoe UI',sans-serif;color:#5f748a;max-width:640px;margin:3em auto;padding:0 1.5em\"><h2 style=\"color:#1b2a3b;font-weight:650\">Page unavailable</h2><p style=\"line-height:1.5\">"
            + reason
            + "</p></body></html>");
    }

    public void ZoomIn()
    {
        if (!_coreReady)
        {
            return;
        }

        // Clamped to 0.25–4.0 in steps of 0.1; each change is saved by OnBrowserZoomFactorChanged.
        Browser.ZoomFactor = Math.Min(MaxZoom, Browser.ZoomFactor + ZoomStep);
    }

    public void ZoomOut()
    {
        if (!_coreReady)
        {
            return;
        }

        Browser.ZoomFactor = Math.Max(MinZoom, Browser.ZoomFactor - ZoomStep);
    }

    public void ResetZoom()
    {
        if (!_coreReady)
        {
            return;
        }

        Browser.ZoomFactor = 1.0;
    }

    public void StartFindOnPage()
    {
        if (!_coreReady || Browser.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            Browser.Focus();
            var options = Browser.CoreWebView2.Environment.CreateFindOptions();
            // An empty term opens the find bar with nothing searched yet.
            options.FindTerm = string.Empty;
            // Not awaited; it runs on its own and the click handler returns at once.
            _ = Browser.CoreWebView2.Find.StartAsync(options);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            AppLog.Warn("The viewer could not open its find bar (" + ex.Message + ") -- use \"Open in Browser\" and search there.");
        }
    }
}
