/*
 * Shows the AL compile diagnostics report last kept in AppState and lets the user run diagnostics
 * again. It splits each app's entries into guideline codes (prefix AA or AS) and the remaining
 * errors and warnings. RenderDiagnostics rebuilds the whole panel from _currentReport and
 * _hiddenCodes on every call. Hiding a code from a chip's context menu, or revealing the hidden
 * codes with the button, only changes _hiddenCodes and then renders again. RunDiagnosticsAsync
 * asks the engine for a new report, logs it, stores it in AppState and in this view, and then
 * renders. It raises BusyChanged with true before the engine call and with false once the run
 * ends.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;
using DiagnosticsReportView = Pelleno.CodeIntelligence.EngineProtocol.Views.DiagnosticsReportView;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// The Compile diagnostics tab: the AL Language Server's view of the loaded project, sorted
/// into AA/AS guideline violations and other diagnostics. The run itself is engine-side
/// (<see cref="Pelleno.CodeIntelligence.Gui.Engine.EngineApi.Tools"/>); the last known
/// report is shown until a manual run replaces it.
/// </summary>
public partial class CompileDiagnosticsView : UserControl, IToolTabContent
{
    /// <summary>
    /// Compared case-insensitively, so hiding "AA0001" also hides "aa0001". The set lives only as
    /// long as this view and is not written to AppState.
    /// </summary>
    private readonly HashSet<string> _hiddenCodes = new(StringComparer.OrdinalIgnoreCase);
    private DiagnosticsReportView? _currentReport;
    /// <summary>
    /// Set only by a run in this instance, so a report taken from AppState is shown without a
    /// completion time.
    /// </summary>
    private TimeSpan? _lastElapsed;
    private readonly string? _loadProblem;

    /// <inheritdoc />
    public event Action<bool>? BusyChanged;

    public CompileDiagnosticsView()
    {
        InitializeComponent();
        // RunDiagnosticsAsync checks the project root again, so the disabled button is not the
        // only guard.
        RunDiagnosticsButton.IsEnabled = !string.IsNullOrEmpty(AppState.ProjectRoot);
        _currentReport = AppState.LastDiagnosticsReport;
        _loadProblem = AppState.LastDiagnosticsProblem;
        RenderDiagnostics();
    }

    /// <summary>
    /// This is a prefix test only: "AA0137" and "as0011" both match. Guideline entries are kept
    /// whatever their severity, while the other section keeps only errors and warnings.
    /// </summary>
    private static bool IsGuidelineCode(string code) =>
        code.StartsWith("AA", StringComparison.OrdinalIgnoreCase) ||
        code.StartsWith("AS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The compile-facts banner: which package source the build compiled against, or null
    /// when the report carries no package source.
    /// </summary>
    internal static string? PackageSourceLine(DiagnosticsPackageSourceView? source) =>
        source is null ? null : source.Kind switch
        {
            DiagnosticsPackageSourceView.OwnPackagesKind =>
                "Compiled against the project's own .alpackages, not the pinned baseline" +
                (string.IsNullOrWhiteSpace(source.Advice) ? "." : ": " + source.Advice),

            _ => "Compiled against the pinned BC baseline" +
                 (string.IsNullOrWhiteSpace(source.Advice) ? "." : ": " + source.Advice),
        };

    private void RenderDiagnostics()
    {
        // Clearing first lets every state change redraw from scratch instead of patching the
        // existing rows.
        DiagnosticsPanel.Children.Clear();

        if (_currentReport == null)
        {
            // With no report, the load problem from AppState explains why the stored diagnostics
            // could not be shown. If there is no problem, a plain placeholder appears instead.
            DiagnosticsPanel.Children.Add(_loadProblem == null
                ? new TextBlock { Text = "No check run yet." }
                : new TextBlock
                {
                    Text = $"The active sweep's diagnostics.json could not be used: {_loadProblem}. Run Diagnostics rechecks the project with this build.",
                    TextWrapping = TextWrapping.Wrap,
                });
            DiagnosticsPanel.Children.Add(new TextBlock
            {
                Text = "Rechecks compile health for the open project without running a full sweep. A sweep runs this automatically too -- see the report site's own Diagnostics page for that result.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x77, 0x88)),
                Margin = new Thickness(0, 8, 0, 0),
            });
            return;
        }

        var report = _currentReport;
        // Only Compiles == true counts, so apps with false or null are left out. Three apps with
        // true, null and false give "1/3 compiling" when Totals.Apps is 3. The denominator comes
        // from the report totals, not from Apps.Count.
        var compilingCount = report.Apps.Count(a => a.Compiles == true);
        var elapsedText = _lastElapsed is { } elapsed ? $" Completed in {TimeFormat.Elapsed(elapsed)}." : "";
        AddPlainLine($"{report.TotalsText} {compilingCount}/{report.Totals.Apps} compiling.{elapsedText}");
        // The banner appears only when the report carries a package source, because
        // PackageSourceLine returns null otherwise.
        if (PackageSourceLine(report.PackageSource) is { } packageLine)
        {
            AddPlainLine(packageLine);
        }
        AddPlainLine("");
        foreach (var app in report.Apps)
        {
            AddPlainLine($"{app.AppName}: {app.DescribeText}");
        }

        AddDiagnosticsSection("Guideline violations (CodeCop/AppSourceCop)",
            report.Apps.SelectMany(app => app.Diagnostics
                .Where(d => IsGuidelineCode(d.Code))
                .Select(d => (app.AppName, d))));
        // The severity match is exact, so only "error" and "warning" pass. Excluding guideline
        // codes keeps any entry from showing up in both sections.
        AddDiagnosticsSection("Other diagnostics",
            report.Apps.SelectMany(app => app.Diagnostics
                .Where(d => d.Severity is "error" or "warning" && !IsGuidelineCode(d.Code))
                .Select(d => (app.AppName, d))));

        // The reveal button appears only while at least one code is hidden, and its label lists
        // the codes sorted.
        if (_hiddenCodes.Count > 0)
        {
            // Hiding is a local filter, so revealing the codes just re-renders the current report.
            var revealButton = new Button
            {
                Content = $"Show {_hiddenCodes.Count} hidden code(s): {string.Join(", ", _hiddenCodes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase))}",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 10, 0, 0),
            };
            revealButton.Click += (_, _) =>
            {
                // All hidden codes come back at once; there is no way to reveal a single code.
                _hiddenCodes.Clear();
                RenderDiagnostics();
            };
            DiagnosticsPanel.Children.Add(revealButton);
        }
    }

    private void AddDiagnosticsSection(string title, IEnumerable<(string AppName, DiagnosticEntryView Diagnostic)> hits)
    {
        // The hits are materialized once because they are used twice: once for the total count and
        // once for the visible filter.
        var all = hits.ToList();
        var visible = all.Where(h => !_hiddenCodes.Contains(h.Diagnostic.Code)).ToList();
        AddPlainLine("");
        // For example, 5 hits where 2 carry a hidden code give the header "title -- 3 (2 hidden)".
        var hiddenCount = all.Count - visible.Count;
        var hiddenNote = hiddenCount > 0 ? $" ({hiddenCount} hidden)" : "";
        DiagnosticsPanel.Children.Add(new TextBlock
        {
            Text = $"{title} -- {visible.Count}{hiddenNote}",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 2),
        });
        // "(none)" appears both when the section had no hits and when every hit is hidden.
        if (visible.Count == 0)
        {
            AddPlainLine("  (none)");
            return;
        }
        foreach (var (appName, d) in visible)
        {
            AddDiagnosticRow(appName, d);
        }
    }

    private void AddPlainLine(string text)
    {
        DiagnosticsPanel.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
        });
    }

    private void AddDiagnosticRow(string appName, DiagnosticEntryView diagnostic)
    {
        var row = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Margin = new Thickness(0, 1, 0, 1),
        };
        row.Inlines.Add(new Run($"  {diagnostic.Severity.ToUpperInvariant()} {appName} {diagnostic.File}:{diagnostic.Line} "));
        // The code is copied into a local so that the menu item's lambda hides this row's code.
        var code = diagnostic.Code;
        var hideItem = new MenuItem { Header = $"Hide {diagnostic.Severity} {code}" };
        hideItem.Click += (_, _) =>
        {
            // Adding a code that is already in the set has no effect. The code is then hidden for
            // every app and in both sections, not just on this row.
            _hiddenCodes.Add(code);
            RenderDiagnostics();
        };
        var codeChip = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF1, 0xF8)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(6, 0, 6, 1),
            Cursor = Cursors.Hand,
            ToolTip = $"Right-click to hide {code}",
            Child = new TextBlock
            {
                Text = code,
                Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x5C)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
            },
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    hideItem,
                },
            },
        };
        // InlineUIContainer places the Border chip inside the text run, centered on the baseline,
        // so it wraps along with the row.
        row.Inlines.Add(new InlineUIContainer(codeChip) { BaselineAlignment = BaselineAlignment.Center });
        row.Inlines.Add(new Run($" {diagnostic.Message}"));
        DiagnosticsPanel.Children.Add(row);
    }

    /// <summary>
    /// An event handler must return void. RunDiagnosticsAsync catches failures of the engine call
    /// itself.
    /// </summary>
    private async void RunDiagnostics_Click(object sender, RoutedEventArgs e) => await RunDiagnosticsAsync();

    /// <summary>Run Diagnostics (also the external entry point) -- the shared diagnostics call.</summary>
    public async Task RunDiagnosticsAsync()
    {
        var repoRoot = AppState.ProjectRoot;
        if (string.IsNullOrEmpty(repoRoot))
        {
            return;
        }

        // If the license check fails, the method returns before the button is disabled or
        // BusyChanged is raised, so nothing needs to be undone.
        if (!LicenseGateUi.EnsureLicensed(this))
        {
            return;
        }

        // The button is disabled before the first await, so a second click cannot start a second
        // run.
        RunDiagnosticsButton.IsEnabled = false;
        BusyChanged?.Invoke(true);

        // Yielding at Background priority lets the disabled button and the busy state render
        // before the engine call begins.
        await Dispatcher.Yield(DispatcherPriority.Background);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            AppLog.Info("Resolving AL Language Server...");
            var report = await EngineApi.Tools.RunDiagnosticsAsync(repoRoot);
            foreach (var app in report.Apps)
            {
                AppLog.Info($"  {app.AppName}: {app.DescribeText}");
                foreach (var diagnostic in app.Diagnostics.Where(d => d.Severity is "error" or "warning"))
                {
                    AppLog.Warn($"{app.AppName} {diagnostic.File}:{diagnostic.Line} [{diagnostic.Code}] {diagnostic.Message}");
                }
            }

            stopwatch.Stop();
            AppLog.Info($"Done. {report.TotalsText} " +
                        $"Completed in {TimeFormat.Elapsed(stopwatch.Elapsed)}.");
            // Keeping the report in AppState means a newly created view picks it up in its
            // constructor.
            AppState.LastDiagnosticsReport = report;
            _currentReport = report;
            _lastElapsed = stopwatch.Elapsed;
            RenderDiagnostics();
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            AppLog.Error($"{ex.Message} (after {TimeFormat.Elapsed(stopwatch.Elapsed)})");
            // On failure, the previous report stays on screen and AppState keeps its old report.
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Diagnostics failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // This runs on success and on failure alike, so the button and the busy state are
            // always restored.
            RunDiagnosticsButton.IsEnabled = true;
            BusyChanged?.Invoke(false);
        }
    }
}
