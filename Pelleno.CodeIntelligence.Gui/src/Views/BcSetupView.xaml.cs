/*
 * Runs the setup-evidence tab. The constructor builds a step model only when a project root is
 * set. Otherwise it disables Verify, Init and Preview and leaves the model null. Each handler
 * checks the model, and all but Write also check the license gate. The handler then copies the
 * input boxes into the model with Pull and runs one model call through RunAsync. RunAsync disables
 * the buttons and raises BusyChanged around the call, and it re-renders from model state
 * afterwards, whether the call succeeded or failed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Pelleno.CodeIntelligence.Gui.Views;

// The setup-evidence flow as one column of tool
// buttons: bc-setup.json (verify, export path, Microsoft apps, export date,
// preview, write) and .cci/setup/extensions.json (init from export). The
// preview is the review gate before anything is written.
public partial class BcSetupView : UserControl, IToolTabContent
{
    public event Action<bool>? BusyChanged;

    private readonly BcSetupStepModel? _model;

    /// <summary>
    /// The public constructor supplies a factory that passes null as the model's second argument;
    /// tests or callers can inject another factory through the internal overload.
    /// </summary>
    public BcSetupView()
        : this(root => new BcSetupStepModel(root, null)) { }

    internal BcSetupView(Func<string, BcSetupStepModel> modelFactory)
    {
        InitializeComponent();
        var root = AppState.ProjectRoot;
        if (string.IsNullOrEmpty(root))
        {
            VerifyButton.IsEnabled = false;
            InitButton.IsEnabled = false;
            PreviewButton.IsEnabled = false;
            return;
        }
        // Reached only with a non-empty root, so the model exists whenever these buttons stay
        // enabled.
        _model = modelFactory(root);
        // A configuration error takes the target line's place. Otherwise the path is built under
        // the resolved config directory, falling back to the project root when no config was
        // resolved.
        TargetText.Text = AppState.ConfigError
            ?? ("bc-setup.json: " + Path.Combine(AppState.ResolvedConfig?.ConfigDir ?? root, "bc-setup.json"));
    }

    internal BcSetupStepModel? Model => _model;

    public void Dispose() => _model?.Dispose();

    /// <summary>
    /// The model reads its inputs from these properties, not from the boxes, so every handler calls
    /// this before the model call. An unchecked or indeterminate (null) box maps ReplaceExisting to
    /// false.
    /// </summary>
    private void Pull()
    {
        _model!.Version = VersionBox.Text;
        _model.Country = CountryBox.Text;
        _model.ExtensionsPath = ExtensionsBox.Text;
        _model.MicrosoftApps = MicrosoftAppsBox.Text;
        _model.ExportDate = ExportDateBox.Text;
        _model.SetupExportPath = SetupExportBox.Text;
        _model.ReplaceExisting = ReplaceExistingBox.IsChecked == true;
    }

    private static void LogError(BcSetupStepModel model)
    {
        if (model.ErrorText is { } e)
        {
            AppLog.Error(e);
        }
    }

    /// <summary>
    /// Every output box is rebuilt from model state on each call. An exception message passed in
    /// takes precedence over the model's own ErrorText.
    /// </summary>
    internal void Render(string? exceptionMessage = null)
    {
        var m = _model!;
        FeedText.Text = string.Join("\n", m.FeedLines);
        ExportText.Text = m.ExportLine ?? "";
        if (m.Previewed)
        {
            // Left-aligned fixed-width columns: class padded to 14 characters, name to 44, version
            // to 16. Publisher and source follow unpadded.
            var lines = m.Apps.Select(a =>
                $"{a.Class,-14} {a.Name,-44} {a.Version,-16} {a.Publisher} ({a.From})").ToList();
            lines.AddRange(m.Notes.Select(n => "note: " + n));
            AppsText.Text = string.Join("\n", lines);
        }
        else
        {
            AppsText.Text = "Not shown yet.";
        }
        ResultText.Text = m.WrittenLine ?? "";
        AgeText.Text = m.AgeAdvice ?? "";
        // The init block stays empty until a summary exists. Then it shows the summary, the notes,
        // and the written paths as the last line (blank when null).
        InitText.Text = m.InitSummaryLine is null
            ? ""
            : string.Join("\n", new[] { m.InitSummaryLine }.Concat(m.InitNotes).Append(m.InitWrittenPaths ?? ""));
        ErrorText.Text = exceptionMessage ?? m.ErrorText ?? "";
    }

    private void BrowseExport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select the Extension Management export",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|All files|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        ExtensionsBox.Text = dialog.FileName;
    }

    private void BrowseSetupExport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Select the Setup Tracker export folder" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        SetupExportBox.Text = dialog.FolderName;
    }

    private async void InitFromExport_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null || !LicenseGateUi.EnsureLicensed(this))
        {
            return;
        }
        Pull();
        // The model call runs inside RunAsync so the buttons stay disabled until it finishes.
        await RunAsync(async () =>
        {
            var ok = await _model.InitFromExportAsync();
            LogError(_model);
            if (ok)
            {
                AppLog.Info(_model.InitSummaryLine ?? "");
            }
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        BusyChanged?.Invoke(true);
        VerifyButton.IsEnabled = PreviewButton.IsEnabled = WriteButton.IsEnabled = InitButton.IsEnabled = false;
        string? exceptionMessage = null;
        // Cancellation is not caught here, so it propagates to the caller after the finally block
        // has run.
        try
        {
            await action();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.Error(e.ToString());
            exceptionMessage = e.Message;
        }
        finally
        {
            Render(exceptionMessage);
            VerifyButton.IsEnabled = PreviewButton.IsEnabled = InitButton.IsEnabled = true;
            // Write is re-enabled only when the model allows it, so a run that leaves CanWrite
            // false keeps writing blocked.
            WriteButton.IsEnabled = _model!.CanWrite;
            BusyChanged?.Invoke(false);
        }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null || !LicenseGateUi.EnsureLicensed(this))
        {
            return;
        }
        Pull();
        await RunAsync(async () =>
        {
            var ok = await _model.VerifyAsync();
            LogError(_model);
            if (ok)
            {
                AppLog.Info($"bc-setup: BC {_model.Version} {_model.Country} is on the symbol feed.");
            }
        });
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null || !LicenseGateUi.EnsureLicensed(this))
        {
            return;
        }
        Pull();
        await RunAsync(async () =>
        {
            await _model.PreviewAsync();
            LogError(_model);
        });
    }

    private async void Write_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null)
        {
            return;
        }
        Pull();
        await RunAsync(async () =>
        {
            var ok = await _model.WriteAsync();
            LogError(_model);
            if (ok)
            {
                AppLog.Info(_model.WrittenLine ?? "");
            }
        });
    }
}
