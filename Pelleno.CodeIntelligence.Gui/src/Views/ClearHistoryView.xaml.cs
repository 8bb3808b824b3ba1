using System.Text;
using System.Windows;

namespace Pelleno.CodeIntelligence.Gui.Views;

// The full Clear history action: a progress indicator while
// the stored analysis is deleted, then a closing summary with the setup sweeps
// removed and the per-project deletion failures.
public partial class ClearHistoryView : System.Windows.Controls.UserControl, IToolTabContent
{
    public event Action<bool>? BusyChanged;

    // Detail lines accumulate here and are rendered together into DetailText.
    private readonly StringBuilder _detail = new();

    public ClearHistoryView()
    {
        InitializeComponent();
    }

    // The "also deletes" summary for the stored setup sweeps forgetting would
    // remove, or empty when it would remove none (the plain message then).
    internal static string SetupSweepsConfirmation(IReadOnlyList<string> storedSetupSweeps) =>
        storedSetupSweeps.Count == 0
            ? ""
            : $"This also deletes {storedSetupSweeps.Count} stored setup sweep(s) " +
              "(company, export date), which `cci setup-sweep` keeps and age never " +
              $"prunes:\n{string.Join("\n", storedSetupSweeps.Select(l => "    " + l))}\n\n";

    public void Begin(int projectCount)
    {
        BusyChanged?.Invoke(true);
        Progress.IsIndeterminate = true;
        Progress.Visibility = Visibility.Visible;
        StatusText.Text = projectCount == 1
            ? "Deleting the stored analysis for 1 project. This can take a few minutes."
            : $"Deleting the stored analysis for {projectCount} projects. This can take a few minutes.";
    }

    /// <summary>
    /// May be called from a worker thread; it hops to the UI thread synchronously, so messages keep
    /// their order.
    /// </summary>
    public void Report(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Report(message));
            return;
        }
        StatusText.Text = message;
        // Every progress message is kept in the detail log, while StatusText shows only the latest
        // one.
        _detail.AppendLine(message);
        DetailText.Text = _detail.ToString();
    }

    // `string summary` is the engine's per-object report; `IReadOnlyList<string> failures` the deletion failures (may be empty).
    public void Finish(string summary, IReadOnlyList<string> failures,
        IReadOnlyList<string>? setupSweepsRemoved = null)
    {
        // Dispatcher.Invoke blocks the caller until the UI update has run.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Finish(summary, failures, setupSweepsRemoved));
            return;
        }
        // Must always be called after Begin, or the tab stays busy and the progress bar keeps
        // spinning.
        BusyChanged?.Invoke(false);
        Progress.IsIndeterminate = false;
        Progress.Visibility = Visibility.Collapsed;
        StatusText.Text = summary;
        // A null or empty list leaves out the whole section, including its blank separator line.
        if (setupSweepsRemoved is { Count: > 0 } removed)
        {
            _detail.AppendLine();
            _detail.AppendLine($"{removed.Count} stored setup sweep(s) deleted with them:");
            foreach (var line in removed)
            {
                _detail.AppendLine($"    {line}");
            }
        }
        if (failures.Count > 0)
        {
            _detail.AppendLine();
            _detail.AppendLine($"{failures.Count} folder(s) could not be fully deleted:");
            foreach (var failure in failures)
            {
                _detail.AppendLine($"    {failure}");
            }
        }
        DetailText.Text = _detail.ToString();
    }
}
