/*
 * Lets the user extract source from the project's .alpackages folder into a chosen output folder,
 * using the engine's extraction tool. The constructor resolves the packages folder once and
 * enables Extract only when one is found. Extract_Click checks its inputs and the licence, raises
 * BusyChanged(true) and runs the extraction. It writes one line per app to the log and the result
 * text, and can register the output folder as AppState.ExtractedSourceDir. Its finally block
 * re-enables the button and raises BusyChanged(false).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

public partial class ExtractMicrosoftSourceView : UserControl, IToolTabContent
{
    /// <summary>
    /// Set only in the constructor. It is null when no project is open or no folder was found, and
    /// Extract then stays disabled.
    /// </summary>
    private readonly string? _resolvedAlPackagesDir;

    /// <summary>
    /// Raised with true before the extraction starts and with false in the finally block, so a
    /// listener sees one matched pair per run.
    /// </summary>
    public event Action<bool>? BusyChanged;

    public ExtractMicrosoftSourceView()
    {
        InitializeComponent();

        // The .alpackages folder is a codebase setting (alPackagesDir in the project's
        // config), falling back to a conventional folder under the open project root.
        var projectRoot = AppState.ProjectRoot;

        if (string.IsNullOrEmpty(projectRoot))
        {
            AlPackagesDirText.Text = ".alpackages folder: (no project open)";
            ExtractButton.IsEnabled = false;
            return;
        }

        var configured = AppState.ResolvedConfig?.AlPackagesDir;

        // A configured path wins even if that folder does not exist. The conventional .alpackages
        // folder under the project root is used only when it exists on disk.
        _resolvedAlPackagesDir = !string.IsNullOrEmpty(configured)
            ? configured
            : Directory.Exists(Path.Combine(projectRoot, ".alpackages"))
                ? Path.Combine(projectRoot, ".alpackages")
                : null;

        AlPackagesDirText.Text = _resolvedAlPackagesDir is not null
            ? ".alpackages folder: " + _resolvedAlPackagesDir
            : ".alpackages folder: not found -- set alPackagesDir in pelleno.config.json, or restore packages so .alpackages exists under the project.";

        ExtractButton.IsEnabled = _resolvedAlPackagesDir is not null;
    }

    private void BrowseOutputRoot_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Select an output folder" };

        if (dialog.ShowDialog() == true)
        {
            OutputRootBox.Text = dialog.FolderName;
        }
    }

    private async void Extract_Click(object sender, RoutedEventArgs e)
    {
        var alPackagesDir = _resolvedAlPackagesDir;
        var outputRoot = OutputRootBox.Text.Trim();

        // An output box that is empty or holds only spaces returns quietly, before any busy state
        // is raised.
        if (string.IsNullOrEmpty(alPackagesDir) || string.IsNullOrEmpty(outputRoot))
        {
            return;
        }

        // The licence check comes before the button is disabled, so a refusal leaves the view
        // unchanged.
        if (!LicenseGateUi.EnsureLicensed(this))
        {
            return;
        }

        ExtractButton.IsEnabled = false;
        BusyChanged?.Invoke(true);
        // Yielding at Background priority lets the disabled button and busy state render before
        // the engine call begins.
        await Dispatcher.Yield(DispatcherPriority.Background);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            AppLog.Info($"Extracting Microsoft source from {alPackagesDir} -> {outputRoot} ...");

            var forceReextract = ForceReextractCheckBox.IsChecked == true;
            var summary = await EngineApi.Tools.ExtractAsync(alPackagesDir, outputRoot, forceReextract);

            var lines = new System.Collections.Generic.List<string>();

            foreach (var app in summary.Apps)
            {
                // Any other status, error statuses included, is shown as "status: file".
                var line = app.Status switch
                {
                    "extracted" => $"extracted: {app.AppFile} ({app.AlFileCount} .al files)",
                    "skipped-current" => $"skip: {app.AppFile} (matches current checksum)",
                    _ => app.Status + ": " + app.AppFile,
                };

                AppLog.Info("  " + line);
                lines.Add(line);
            }

            // Errors are counted by their "error-" prefix. With three apps of which one failed,
            // the summary reads "3 app(s) processed, 1 error(s)".
            var errors = summary.Apps.Count(app => app.Status.StartsWith("error-"));

            stopwatch.Stop();

            var elapsedStr = TimeFormat.Elapsed(stopwatch.Elapsed);

            AppLog.Info($"Extraction done. {summary.Apps.Count} app(s) processed, {errors} error(s). Completed in {elapsedStr}.");

            // Both inserts go to index 0, so the summary ends up first, then a blank line, then
            // the per-app lines.
            lines.Insert(0, "");
            lines.Insert(0, $"{summary.Apps.Count} app(s) processed, {errors} error(s). Completed in {elapsedStr}.");

            // Optionally register the output folder for the next sweep, once at least one app
            // was extracted or already matched its checksum.
            if (AddToSweepCheckBox.IsChecked == true &&
                summary.Apps.Any(a => a.Status is "extracted" or "skipped-current"))
            {
                AppState.ExtractedSourceDir = outputRoot;
                AppLog.Info("Extracted source registered for the next sweep: " + outputRoot);
                lines.Add("");
                lines.Add("Added to project sweep -- run Sweep to analyze these dependencies' members and call graphs.");
            }

            ExtractResultText.Text = string.Join("\n", lines);
        }
        catch (DirectoryNotFoundException)
        {
            // This path reports no elapsed time and leaves the earlier result text unchanged
            // except for this message.
            AppLog.Warn(".alpackages folder not found.");
            ExtractResultText.Text = ".alpackages folder not found.";
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            var elapsedStr = TimeFormat.Elapsed(stopwatch.Elapsed);
            AppLog.Error(ex.Message + " (after " + elapsedStr + ")");
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Extraction failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success and after either caught failure, so the button never stays
            // disabled.
            ExtractButton.IsEnabled = true;
            BusyChanged?.Invoke(false);
        }
    }
}
