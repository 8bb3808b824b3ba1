/*
 * Lists, per app, the preprocessor symbols it tests and lets the user choose which the app has
 * defined, then saves the chosen sets through the engine. The constructor fetches the listing and
 * builds one row per app. Each row's AppRow tracks its checkboxes and a Dirty flag, which checkbox
 * events and the "Use detected" button update and which enables Save. Save_Click sends only the
 * dirty rows, then reloads the configuration.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;
namespace Pelleno.CodeIntelligence.Gui.Views;
/// <summary>
/// The Preprocessor symbols dialog: per app, the symbols its #if directives test and which of
/// them the app is assumed to have defined. Each app's checkboxes start from its saved choice,
/// or else from detection; "Use detected" drops a saved choice so detection decides again.
/// Save writes only the rows the user changed.
/// </summary>
public partial class PreprocessorSymbolsWindow : Window
{
    /// <summary>
    /// Per-app state shared by BuildRow, Touched and Save_Click; one instance per app in the
    /// listing.
    /// </summary>
    private sealed class AppRow
    {
        public required PreprocessorAppView App { get; init; }
        public required IReadOnlySet<string> Detected { get; init; }
        /// <summary>
        /// The ticks the row started with; Dirty is judged against this set, not against the saved
        /// configuration.
        /// </summary>
        public required IReadOnlySet<string> Initial { get; init; }
        public List<CheckBox> Boxes { get; } = [];
        public bool BackToDetection { get; set; }
        public bool Dirty { get; set; }

        /// <summary>
        /// Reads symbol names from Tag rather than Content, because Content may carry a " (not
        /// tested)" suffix.
        /// </summary>
        public HashSet<string> Ticked() => [.. Boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag)];
    }

    private readonly string _projectRoot;
    private readonly List<AppRow> _rows = [];

    public PreprocessorSymbolsWindow(string projectRoot, string registersRoot)
    {
        InitializeComponent();
        _projectRoot = projectRoot;

        PreprocessorListingView listing;
        try
        {
            listing = EngineApi.Tools.ListPreprocessorSymbols(registersRoot, projectRoot);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            StatusText.Text = ex.Message;
            // On failure no rows are built, so no row can become dirty and nothing can be saved.
            return;
        }

        foreach (PreprocessorAppView app in listing.Apps)
            AppsPanel.Children.Add(BuildRow(app));

        // An empty listing shows the engine's advice or a default line; otherwise a stale count
        // wins over the advice.
        StatusText.Text = listing.Apps.Count == 0
            ? listing.Advice ?? "No app in the current sweep tests any preprocessor symbol, so there is nothing to choose."
            : listing.StaleCount > 0
                ? $"{listing.StaleCount} app(s) already have a choice the current sweep has not applied yet."
                : listing.Advice ?? "";
    }

    private UIElement BuildRow(PreprocessorAppView app)
    {
        PreprocessorSweptView? swept = app.Swept;
        // Prefers the detection result over the sweep's applied set; an app that was never swept
        // has no detected symbols.
        HashSet<string> detected = [.. swept?.Detected?.Defined ?? swept?.Defined ?? []];
        string source = swept?.Detected?.Source ?? swept?.Source ?? "not swept";
        // A saved choice wins; with none, the ticks copy the sweep's defined set, e.g. Configured
        // null and Defined {DEBUG} starts with only DEBUG ticked.
        HashSet<string> initial = [.. app.Configured ?? swept?.Defined ?? []];

        AppRow row = new()
        {
            App = app,
            Detected = detected,
            Initial = initial,
        };
        _rows.Add(row);

        StackPanel panel = new() { Margin = new Thickness(0, 0, 0, 14) };

        panel.Children.Add(new TextBlock { Text = app.AppName, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = (app.Configured is null ? "" : "Chosen in pelleno.config.json. ")
                + "Detected from " + source + ": "
                + (detected.Count == 0 ? "nothing defined" : string.Join(", ", detected.Order(StringComparer.Ordinal)))
                + "."
                + (app.Stale ? " The current sweep has not applied the saved choice yet." : ""),
            Foreground = Brushes.Gray,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4),
        });

        // Saved symbols that no #if tests still get a box, so the user can untick them.
        IOrderedEnumerable<string> shown = (swept?.Tested ?? [])
            .Concat(app.Configured ?? [])
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);

        WrapPanel boxes = new();
        foreach (string symbol in shown)
        {
            bool tested = swept?.Tested.Contains(symbol, StringComparer.Ordinal) ?? false;
            CheckBox box = new()
            {
                Content = tested ? symbol : symbol + " (not tested)",
                Tag = symbol,
                IsChecked = initial.Contains(symbol),
                Margin = new Thickness(0, 2, 14, 2),
                ToolTip = tested
                    ? "Detected: " + (detected.Contains(symbol) ? "defined" : "not defined") + " (" + source + ")."
                    : "No #if in this app tests this symbol, so it changes nothing. Names are case-sensitive.",
            };
            // These handlers also fire when "Use detected" sets IsChecked in code.
            box.Checked += (_, _) => Touched(row);
            box.Unchecked += (_, _) => Touched(row);
            row.Boxes.Add(box);
            boxes.Children.Add(box);
        }
        panel.Children.Add(boxes);

        Button useDetected = new()
        {
            Content = "Use detected",
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = app.Configured is not null,
            ToolTip = "Remove this app's choice from pelleno.config.json, so detection decides again.",
        };
        useDetected.Click += (_, _) =>
        {
            foreach (CheckBox box in row.Boxes)
                box.IsChecked = detected.Contains((string)box.Tag);
            // Set after the loop, because each box change above ran Touched, which clears
            // BackToDetection.
            row.BackToDetection = true;
            // Only a saved choice needs removing; the button is disabled when there is none.
            row.Dirty = app.Configured is not null;
            SaveButton.IsEnabled = _rows.Any(r => r.Dirty);
        };
        panel.Children.Add(useDetected);

        return panel;
    }

    private void Touched(AppRow row)
    {
        row.BackToDetection = false;
        // Ticking a box and then unticking it again leaves the row clean.
        row.Dirty = !row.Ticked().SetEquals(row.Initial);
        SaveButton.IsEnabled = _rows.Any(r => r.Dirty);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        int saved = 0;
        try
        {
            // Rows are sent one by one; an exception stops the loop, and rows already sent stay
            // saved.
            foreach (AppRow row in _rows.Where(r => r.Dirty))
            {
                EngineApi.Tools.SetPreprocessorSymbols(
                    _projectRoot, row.App.AppId, row.App.AppName,
                    row.BackToDetection ? null : [.. row.Ticked()]);
                saved++;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Could not save preprocessor symbols: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Could not save", MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a partial save the method still reloads the configuration and closes the
            // dialog with a true result.
            if (saved == 0)
                return;
        }

        AppLog.Info($"Saved preprocessor symbols for {saved} app(s) to pelleno.config.json; they apply on the next sweep.");
        AppState.ReloadConfig();
        // Setting DialogResult closes the dialog, returning true only if at least one app was
        // saved.
        DialogResult = saved > 0;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
