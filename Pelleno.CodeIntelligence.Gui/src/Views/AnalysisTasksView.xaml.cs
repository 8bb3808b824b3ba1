/*
 * Tool tab that shows a sweep's analysis status and builds analysis tasks for that sweep through
 * the engine. Both actions read AppState.LastRegistersRoot. Status is re-read when the control
 * loads, when the refresh button is clicked, and after each successful build. A build that gets
 * past its guards disables the button and raises BusyChanged(true); the finally block then
 * restores the button from AppState and raises BusyChanged(false). While a pipeline's sweep is in
 * use, building stays disabled and the reason is shown.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

public partial class AnalysisTasksView : UserControl, IToolTabContent
{
    /// <summary>
    /// Raised only after the build's guards pass; the finally block sends the matching false even
    /// when the engine call throws.
    /// </summary>
    public event Action<bool>? BusyChanged;

    public AnalysisTasksView()
    {
        InitializeComponent();
        RefreshEnabled();
        // Runs on every Loaded event, so the status is re-read each time the control enters the
        // visual tree.
        Loaded += async (_, _) => await RefreshStatusAsync();
    }

    private void RefreshEnabled()
    {
        // Building needs both a project root and a registers root; an external sweep disables it
        // even when both are set.
        var target = !string.IsNullOrEmpty(AppState.ProjectRoot) && AppState.LastRegistersRoot is not null;
        BuildTasksButton.IsEnabled = target && !AppState.IsExternalSweep;
        // The explanation is written only in the external case; otherwise any earlier result text
        // stays.
        if (AppState.IsExternalSweep)
            ResultText.Text = "Not available while reading a sweep from a pipeline: staging writes tasks into the sweep folder, and that one belongs to whoever produced it. Use File > \"Use This Project's Own Sweep\" to stage against a sweep run here.";
    }

    private async void RefreshStatus_Click(object sender, RoutedEventArgs e) => await RefreshStatusAsync();

    private async Task RefreshStatusAsync()
    {
        var registersRoot = AppState.LastRegistersRoot;
        // The list and cut note are hidden first, so an early return or a failed read leaves no
        // stale rows on screen.
        StatusList.Visibility = Visibility.Collapsed;
        StatusCutNote.Visibility = Visibility.Collapsed;
        if (string.IsNullOrEmpty(registersRoot))
        {
            StatusHeader.Text = "Open a project with a sweep to see its analysis status.";
            return;
        }
        try
        {
            var status = await EngineApi.Tools.AnalysisStatusAsync(registersRoot);
            StatusHeader.Text = AnalysisStatusText.Header(status, registersRoot, AppState.IsExternalSweep);
            StatusList.ItemsSource = status.Rows.Select(r => new StatusRow(
                AnalysisStatusText.StateLabel(r.Status),
                AnalysisStatusText.RowObject(r),
                r.Reason)).ToList();
            // Rows are shown only when some exist and the status is not the no-analysis-yet case;
            // in that case the header alone speaks.
            StatusList.Visibility = status.Rows.Count > 0 && !AnalysisStatusText.IsNoAnalysisYet(status)
                ? Visibility.Visible
                : Visibility.Collapsed;
            var cut = AnalysisStatusText.CutNote(status);
            // The cut note appears only together with the visible list.
            if (cut is not null && StatusList.Visibility == Visibility.Visible)
            {
                StatusCutNote.Text = cut;
                StatusCutNote.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Analysis status not read: " + ex.Message);
            // An E-NO-SWEEP error becomes a fixed hint; any other error is shown with its message
            // after a short prefix.
            StatusHeader.Text = ex.Message.StartsWith("E-NO-SWEEP")
                ? "No active sweep found for this project -- run a sweep first."
                : "Analysis status not available: " + ex.Message;
        }
    }

    private async void BuildTasks_Click(object sender, RoutedEventArgs e)
    {
        var registersRoot = AppState.LastRegistersRoot;
        // Repeats the button's own condition, so the handler never plans against a missing or
        // external sweep.
        if (string.IsNullOrEmpty(registersRoot) || AppState.IsExternalSweep)
            return;
        // Runs before any busy state is set, so a refusal leaves the button and listeners
        // untouched.
        if (!LicenseGateUi.EnsureEntitled(this, "tasks", "the analysis-task runner"))
            return;

        // Falls back to "analysis" when nothing is selected or the item's content is not a string.
        var purpose = (PurposeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "analysis";
        var topic = string.IsNullOrWhiteSpace(TopicBox.Text) ? null : TopicBox.Text.Trim();
        var app = string.IsNullOrWhiteSpace(AppBox.Text) ? null : AppBox.Text.Trim();
        // Text that does not parse means no limit: "25" gives 25, while "" or "abc" gives null.
        var limit = int.TryParse(LimitBox.Text, out var parsed) ? (int?)parsed : null;

        BuildTasksButton.IsEnabled = false;
        BusyChanged?.Invoke(true);
        // Yields at Background priority so the disabled button and busy state render before the
        // engine call begins.
        await Dispatcher.Yield(DispatcherPriority.Background);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            AppLog.Info($"Building analysis tasks (purpose={purpose}, topic={topic ?? "(any)"}, app={app ?? "(any)"}, limit={limit?.ToString() ?? "(none)"}) ...");
            var result = await EngineApi.Tools.PlanTasksAsync(registersRoot, purpose, topic, app, limit);
            stopwatch.Stop();
            var elapsed = TimeFormat.Elapsed(stopwatch.Elapsed);
            AppLog.Info($"Batch OK. manifest={result.ManifestPath}, taskCount={result.TaskCount}, failedCount={result.FailedCount}. Completed in {elapsed}.");
            ResultText.Text = $"{result.TaskCount} task(s) built, {result.FailedCount} failed. Completed in {elapsed}.\nManifest: {result.ManifestPath}";
            await RefreshStatusAsync();
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("E-NO-SWEEP"))
        {
            AppLog.Warn("No active sweep found for this project -- run a sweep first.");
            ResultText.Text = "No active sweep found for this project -- run a sweep first.";
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("E-NO-TARGETS"))
        {
            // Drops the 14-character "E-NO-TARGETS: " prefix: "E-NO-TARGETS: nothing matched"
            // becomes "nothing matched".
            var friendly = ex.Message["E-NO-TARGETS: ".Length..];
            AppLog.Warn(friendly);
            ResultText.Text = friendly;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Only this branch logs the elapsed time; the two coded branches show their own
            // message instead.
            AppLog.Error(ex.Message + " (after " + TimeFormat.Elapsed(stopwatch.Elapsed) + ")");
            MessageBox.Show(Window.GetWindow(this)!, ex.Message, "Building analysis tasks failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Restores the button from current state, not simply to enabled, so an external sweep
            // keeps it off.
            RefreshEnabled();
            BusyChanged?.Invoke(false);
        }
    }

    private sealed record StatusRow(string State, string Object, string Reason);
}
