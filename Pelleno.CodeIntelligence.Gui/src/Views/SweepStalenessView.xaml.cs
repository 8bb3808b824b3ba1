using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// The freshness question: has the open project changed since the sweep whose
/// output backs its report site? One button press, nothing for the designer to type.
/// </summary>
public partial class SweepStalenessView : UserControl, IToolTabContent
{
    /// <summary>
    /// Shown before the first check. A completed check or a missing sweep replaces it; a failed
    /// check leaves the previous text in place.
    /// </summary>
    private const string EmptyState =
        "No check run yet.\n\n" +
        "Compares the open project's source on disk against its active sweep, and " +
        "reports which customer apps have drifted since. It only reads: nothing is " +
        "swept, and nothing is written.";

    public event Action<bool>? BusyChanged;

    public SweepStalenessView()
    {
        InitializeComponent();
        StalenessResultText.Text = EmptyState;
        ExportMatchText.Text = ExportNotCheckedText;
        // Evaluated once at construction; opening a project later does not re-enable the button
        // from here.
        CheckStalenessButton.IsEnabled = !string.IsNullOrEmpty(AppState.ProjectRoot);
    }

    /// <summary>Shown before any check has run, and after a check that found no sweep.</summary>
    internal const string ExportNotCheckedText =
        "Export vs sweep versions: not checked yet.";

    /// <summary>Shown when the project has no <c>setupExport</c>: names the fix, not the absence.</summary>
    internal static string ExportNoneSetText =>
        "Export vs sweep versions: no Setup Tracker export is set. Name its folder in " +
        "setupExport.path of pelleno.config.json (cci init --from-export writes it), and " +
        "Check Staleness compares the export's app versions with the swept ones.";

    /// <summary>
    /// One section for the Export vs sweep versions block. A block with only a message (the
    /// project has no setupExport) appears as that message; a real result lists where the
    /// two sides came from and what differs, one row at a time, then the advice.
    /// </summary>
    internal static string ExportSectionText(EngineProtocol.Views.ExportMatchView view)
    {
        // With no export the block is a single line: the engine's own message when it sends one,
        // otherwise the setup hint.
        if (!view.HasExport)
        {
            return view.NoExportMessage != null
                ? "Export vs sweep versions: " + view.NoExportMessage
                : ExportNoneSetText;
        }

        var lines = new List<string>
        {
            "Export vs sweep versions",
            $"export: {view.ExportFolder} (company {view.Company}" +
                $"{(string.IsNullOrEmpty(view.EnvironmentType) ? "" : $" ({view.EnvironmentType})")}, exported " +
                $"{view.ExportDate}); sweep {view.SweepId}",
            $"versionDiffers: {view.VersionDiffers}, inExportNotInSweep: {view.InExportNotInSweep}, " +
                $"inSweepNotInExport: {view.InSweepNotInExport}",
        };
        // The all-match sentence depends only on RowsTotal. Rows is still appended after it and is
        // expected to be empty in that case.
        if (view.RowsTotal == 0)
        {
            lines.Add("Every app of the export is in the sweep at the same version, and every swept app is in the export.");
        }
        lines.AddRange(view.Rows.Select(r =>
            $"{r.Name}: {r.Kind} (export {r.ExportVersion ?? "none"}, sweep {r.SweptVersion ?? "none"})" +
            (r.Note != null ? " -- " + r.Note : "")));
        if (view.MismatchAdvice != null)
        {
            lines.Add(view.MismatchAdvice);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Reads the project's Setup Tracker export and matches it against the sweep in
    /// <paramref name="registersRoot"/>: which apps differ in version, and which are in the
    /// export but not the sweep. Called right after the staleness check, for the project
    /// and sweep that check just resolved. A failure shows in the block and in the log
    /// rather than failing the whole check.
    /// </summary>
    private async System.Threading.Tasks.Task ShowExportMatchAsync(string registersRoot, string projectRoot)
    {
        // Without a configured export path the engine is not called and the setup hint is shown
        // instead.
        if (AppState.ResolvedConfig?.SetupExportPath is null)
        {
            ExportMatchText.Text = ExportNoneSetText;
            return;
        }
        try
        {
            var view = await EngineApi.Tools.ExportMatchAsync(registersRoot, projectRoot);
            ExportMatchText.Text = ExportSectionText(view);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // One failed read must not discard the sweep comparison that is already on screen.
            AppLog.Warn("Export vs sweep versions: " + ex.Message);
            ExportMatchText.Text = "Export vs sweep versions: " + ex.Message;
        }
    }

    private async void CheckStaleness_Click(object sender, RoutedEventArgs e)
    {
        string? projectRoot = AppState.ProjectRoot;
        if (string.IsNullOrEmpty(projectRoot))
        {
            return;
        }
        // The registers root is resolved before the licence prompt, from the project root read at
        // the start of the click.
        string registersRoot = AppState.ComputeRegistersRoot(projectRoot, AppState.ResolvedConfig);
        if (!LicenseGateUi.EnsureLicensed(this))
        {
            return;
        }

        CheckStalenessButton.IsEnabled = false;
        BusyChanged?.Invoke(true);
        // One dispatch pass so the disabled button renders before the request goes out.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

        // Timed, so the log and the result both say how long the check took.
        var timer = Stopwatch.StartNew();
        try
        {
            AppLog.Info("Checking sweep staleness at " + registersRoot + " ...");
            // This reads AppState.ProjectRoot again rather than using the local copy checked
            // above. The export match later uses the local copy.
            var report = await EngineApi.Tools.CheckStalenessAsync(registersRoot, AppState.ProjectRoot);
            foreach (var app in report.CustomerApps)
            {
                // Only the exact status "fresh" is logged as info; every other status is logged as
                // a warning.
                if (app.Status == "fresh")
                {
                    AppLog.Info("  " + app.AppName + ": " + app.Status);
                }
                else
                {
                    AppLog.Warn("  " + app.AppName + ": " + app.Status);
                }
            }
            // Stopped on success so the time is fixed before it goes into both the log and the
            // panel.
            timer.Stop();
            string elapsed = TimeFormat.Elapsed(timer.Elapsed);
            AppLog.Info($"Staleness check done. sweepId={report.SweepId}, driftCount={report.DriftCount}, " +
                $"exitReason={report.ExitReason}. Completed in {elapsed}.");
            var lines = new List<string>
            {
                "sweepId: " + report.SweepId,
                $"driftCount: {report.DriftCount}",
                "exitReason: " + report.ExitReason,
                "Completed in " + elapsed + ".",
                "",
            };
            lines.AddRange(report.CustomerApps.Select(app => app.AppName + ": " + app.Status));
            // Configured is null when the symbols are detected rather than configured, so the line
            // reads "now detected".
            lines.AddRange(report.PreprocessorChanges.Select(c =>
                $"{c.AppName}: stale (preprocessor symbols: swept with " +
                $"[{string.Join(", ", c.SweptDefined)}], " +
                $"now {(c.Configured is null ? "detected" : "[" + string.Join(", ", c.Configured) + "]")})"));
            if (report.PreprocessorAdvice != null)
            {
                lines.Add(report.PreprocessorAdvice);
            }
            // Only the dependency apps that moved; fresh ones stay out of the panel.
            lines.AddRange(report.DependencyApps
                .Where(d => d.Status != "fresh")
                .Select(d => $"{d.AppName}: {d.Status} (swept {d.SweptVersion ?? "?"}, now {d.CurrentVersion ?? "unknown"})"));
            if (report.DependencyAdvice != null)
            {
                lines.Add(report.DependencyAdvice);
            }
            // Falls back to the package app id when the package has no name.
            lines.AddRange(report.PackageChanges.Select(p =>
                $"{p.PackageName ?? p.PackageAppId} in {p.AppName}: {p.Status} " +
                $"({p.SweptVersion ?? "none"} -> {p.CurrentVersion ?? "none"})"));
            if (report.PackageAdvice != null)
            {
                lines.Add(report.PackageAdvice);
            }
            lines.AddRange(report.BaselineLines);
            lines.AddRange(report.ProjectLines);
            StalenessResultText.Text = string.Join(Environment.NewLine, lines);
            // Runs only after a successful staleness check, so the export block always refers to
            // the sweep just shown.
            await ShowExportMatchAsync(registersRoot, projectRoot);
        }
        catch (InvalidOperationException invalid)
            when (invalid.Message.StartsWith("E-NO-SWEEP"))
        {
            AppLog.Warn("No active sweep found at this location -- run a sweep first.");
            StalenessResultText.Text = "No active sweep found at this location -- run a sweep first.";
            // No sweep to match against either; never leave the previous sweep's section up.
            ExportMatchText.Text = ExportNotCheckedText;
        }
        catch (Exception ex)
        {
            // Other failures leave the earlier result text untouched and report through the log
            // and a dialog instead.
            timer.Stop();
            AppLog.Error(ex.Message + " (after " + TimeFormat.Elapsed(timer.Elapsed) + ")");
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Staleness check failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Always re-enabled, even after a failure, so the check can be retried.
            CheckStalenessButton.IsEnabled = true;
            BusyChanged?.Invoke(false);
        }
    }
}
