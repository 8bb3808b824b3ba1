using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;
namespace Pelleno.CodeIntelligence.Gui.Views;
public partial class UpdateAvailableWindow : Window
{
    private readonly UpdateInfoView _update;
    private CancellationTokenSource? _downloadCts;

    public UpdateAvailableWindow(UpdateInfoView update, Version currentVersion)
    {
        InitializeComponent();

        _update = update;
        // The current version is shown in three parts, while the offered version is shown exactly
        // as the update reports it.
        VersionText.Text = "v" + VersionDisplay.ThreePart(currentVersion) + " -> v" + update.Version;
        ReleaseNotesText.Text = string.IsNullOrWhiteSpace(update.ReleaseNotes)
            ? "(no release notes)"
            : update.ReleaseNotes;

        // This handler runs on every close path, including the shutdown after the installer
        // launches.
        Closing += (_, _) =>
        {
            // Leaving the window while a download is still in flight must not
            // leave a background transfer running that would later try to launch
            // an installer nobody is waiting for.
            _downloadCts?.Cancel();

            // The skip is saved on close, not when the box is ticked. Unticking before closing
            // records nothing.
            if (DontRemindCheckBox.IsChecked == true)
            {
                // Load is re-read here rather than cached, so settings changed elsewhere while the
                // window was open are kept.
                var settings = EngineApi.Settings.Load() with { SkippedUpdateVersion = _update.Version };
                EngineApi.Settings.Save(settings);
            }
        };
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled at once so a second click cannot start a parallel download to
        // another path.
        UpdateNowButton.IsEnabled = false;
        LaterButton.Content = "Cancel";
        DownloadProgressBar.IsIndeterminate = true;
        DownloadProgressBar.Visibility = Visibility.Visible;
        StatusText.Text = "Downloading update...";

        // Each attempt gets a new path, so a retry never writes over a partial or discarded
        // earlier file.
        var downloadPath = EngineApi.Updates.NewInstallerPath(Path.GetTempPath());
        var cts = new CancellationTokenSource();
        _downloadCts = cts;
        var elapsed = Stopwatch.StartNew();
        var progress = new Progress<DownloadProgressView>(p =>
        {
            // The window can close (and _downloadCts be replaced or nulled) while a
            // queued progress callback is still running on the UI dispatcher.
            if (!ReferenceEquals(_downloadCts, cts) || cts.IsCancellationRequested)
            {
                return;
            }

            // When the size is unknown or zero the bar stays indeterminate, and only the status
            // text advances.
            if (p.TotalBytes is > 0)
            {
                DownloadProgressBar.IsIndeterminate = false;
                DownloadProgressBar.Maximum = p.TotalBytes.Value;
                DownloadProgressBar.Value = p.BytesReceived;
            }
            StatusText.Text = DownloadProgressText.Format(p.BytesReceived, p.TotalBytes, elapsed.Elapsed);
        });

        AppLog.Info($"Downloading update v{_update.Version} from {_update.DownloadUrl}");
        DownloadUpdateResultView result;
        bool cancelled;
        try
        {
            // Task.Run moves the call off the UI thread. Progress was created on the UI thread, so
            // its callbacks still run there.
            result = await Task.Run(() => EngineApi.Updates.DownloadAsync(_update, downloadPath, progress, cts.Token));
        }
        finally
        {
            // Capture before disposing: IsCancellationRequested is only meaningful
            // while the token still exists.
            cancelled = cts.IsCancellationRequested;
            _downloadCts = null;
            cts.Dispose();
        }

        // A cancel request wins even if the download reports success, so a late cancel never
        // launches the installer.
        if (cancelled || result.Status == DownloadUpdateStatusView.Cancelled)
        {
            try
            {
                // Removing the partial file is best effort. A locked or denied delete leaves the
                // file behind and is not treated as a failure.
                File.Delete(downloadPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            AppLog.Info("Update download cancelled.");
            EndDownload("Download cancelled.", updateButtonText: "Update Now");
            return;
        }

        if (result.Status == DownloadUpdateStatusView.DownloadFailed)
        {
            AppLog.Warn($"Update download failed: {result.ErrorDetail}");
            // The detail's trailing full stop is trimmed so the sentence does not end in "..". A
            // null detail gives "Download failed: .".
            EndDownload($"Download failed: {result.ErrorDetail?.TrimEnd('.')}. Check your connection, then click Retry.", updateButtonText: "Retry");
            return;
        }

        if (result.Status == DownloadUpdateStatusView.HashMismatch)
        {
            AppLog.Warn($"Update v{_update.Version} did not match its published checksum and was discarded.");
            EndDownload("Downloaded file did not match the expected checksum -- aborted for safety. Try again, or download manually from your account page.", updateButtonText: "Retry");
            return;
        }

        StatusText.Text = "Launching the installer to finish updating...";
        LaterButton.Content = "Later";
        // Later is disabled before launch, so the window cannot be closed while the installer
        // starts.
        LaterButton.IsEnabled = false;

        try
        {
            Process.Start(new ProcessStartInfo(downloadPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            EndDownload($"Couldn't start the installer ({ex.Message}) -- download the new version from your account page instead.", updateButtonText: "Retry");
            return;
        }

        // The app exits only after the installer process starts, which can free files the
        // installer may need to replace.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Resets the window back to its pre-download state so its three different
    /// end states (cancelled cleanly, download failed, checksum mismatch) all
    /// leave it usable instead of stuck on a dead "Later"/"Cancel" button. For
    /// the two failure paths the button's label flips to Retry so the user has
    /// somewhere obvious to go to try again instead of the inert "Update Now".
    /// </summary>
    private void EndDownload(string message, string? updateButtonText)
    {
        StatusText.Text = message;
        DownloadProgressBar.Visibility = Visibility.Collapsed;
        UpdateNowButton.Content = updateButtonText;
        UpdateNowButton.IsEnabled = true;
        LaterButton.Content = "Later";
        LaterButton.IsEnabled = true;
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // While a download is in flight this button acts as Cancel. The window stays open so the
        // download path can clean up and reset the buttons.
        if (_downloadCts != null)
        {
            // Disabling the button stops repeated cancel requests until EndDownload enables it
            // again.
            LaterButton.IsEnabled = false;
            StatusText.Text = "Cancelling...";
            _downloadCts.Cancel();
            return;
        }

        Close();
    }
}
