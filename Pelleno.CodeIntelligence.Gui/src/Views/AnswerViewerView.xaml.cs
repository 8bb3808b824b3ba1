/*
 * Hosts an answer viewer HTML file in a WebView2 control. Ready completes once the page has
 * finished loading. OnLoaded starts the browser once, using the caller's user data folder, and
 * navigates to the file's URI. ExecuteScriptAsync waits on Ready before running script. Any
 * startup or navigation failure faults Ready and is logged, and Dispose cancels a Ready that is
 * still pending, then disposes the browser.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Pelleno.CodeIntelligence.Gui.Views;

public partial class AnswerViewerView : UserControl, IDisposable
{
    /// <summary>
    /// Continuations run asynchronously, so awaiters of Ready never run inline inside the
    /// navigation handler or Dispose.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _viewerPath;
    private readonly string _userDataFolder;
    /// <summary>
    /// Loaded can fire more than once; this flag keeps the browser from being set up twice.
    /// </summary>
    private bool _started;
    private bool _disposed;

    public AnswerViewerView(string viewerPath, string userDataFolder)
    {
        _viewerPath = viewerPath;
        _userDataFolder = userDataFolder;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public string ViewerPath => _viewerPath;

    public Task Ready => _ready.Task;

    public async Task<string?> ExecuteScriptAsync(string script)
    {
        // A faulted or canceled Ready rethrows here, before CoreWebView2 is touched.
        await Ready;
        return await Browser.CoreWebView2.ExecuteScriptAsync(script);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_started || _disposed)
            return;
        _started = true;
        try
        {
            if (!WebView2Availability.IsRuntimeInstalled())
            {
                throw new InvalidOperationException("The answer viewer needs the Microsoft Edge WebView2 Runtime, which isn't installed on this machine. Open the file in a browser instead, or install the runtime from https://developer.microsoft.com/microsoft-edge/webview2/consumer/.");
            }

            Browser.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = _userDataFolder };
            await Browser.EnsureCoreWebView2Async();
            Browser.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                if (args.IsSuccess)
                {
                    // The TrySet calls matter because NavigationCompleted fires on every
                    // navigation; only the first outcome settles Ready.
                    _ready.TrySetResult();
                }
                else
                {
                    _ready.TrySetException(new InvalidOperationException(
                        $"The viewer page did not load ({args.WebErrorStatus})."));
                }
            };
            // The handler is attached before Navigate, so the first completion cannot be missed.
            Browser.CoreWebView2.Navigate(Target());
        }
        catch (Exception ex)
        {
            _ready.TrySetException(ex);
            AppLog.Error("The answer viewer could not open " + _viewerPath + ": " + ex.Message);
        }
    }

    private string Target() => new Uri(Path.GetFullPath(_viewerPath)).AbsoluteUri;

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Loaded -= OnLoaded;
        _ready.TrySetCanceled();
        Browser.Dispose();
    }
}
