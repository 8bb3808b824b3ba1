using Microsoft.Web.WebView2.Core;

namespace Pelleno.CodeIntelligence.Gui;

/// <summary>
/// Whether the WebView2 runtime is installed, so the GUI's webviews -- Analyze, the progress log's markdown render,
/// Dashboard -- can fail with one clear message instead of each webview throwing its own
/// `WebView2RuntimeNotFoundException`.
/// </summary>
public static class WebView2Availability
{
    /// <summary>Where to get the runtime: the official WebView2 runtime page.</summary>
    public const string DownloadPageUrl = "https://developer.microsoft.com/microsoft-edge/webview2/consumer/";

    /// <summary>
    /// True when the runtime is installed. `GetAvailableBrowserVersionString` is the documented way to ask, not a
    /// version-folder probe: it consults the registry's per-machine and per-user WebView2 ClientState keys, exactly as
    /// the loader itself does, so this answer is the same answer `CoreWebView2Environment.CreateAsync` will give.
    /// </summary>
    public static bool IsRuntimeInstalled()
    {
        try
        {
            // The version string is discarded. Only whether the call throws matters here.
            CoreWebView2Environment.GetAvailableBrowserVersionString(); // the loader defaults
            return true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Only the not-found exception maps to false. Other exceptions propagate to the
            // caller.
            return false;
        }
        // Every other failure mode - an unexpected loader error - is surfaced as a normal webview failure instead of
        // being swallowed into "runtime missing".
    }
}
