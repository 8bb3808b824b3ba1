using System;
using System.Globalization;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>The engine download line: received, total when the server sent one, and a speed plus a time estimate once the download has run a little.</summary>
internal static class DownloadProgressText
{
    private const double BytesPerMb = 1048576.0;

    // Below this much elapsed time the measured rate is too unsteady to show a speed or a time estimate.
    private static readonly TimeSpan MinElapsedForRate = TimeSpan.FromSeconds(2);

    public static string Format(long received, long? total, TimeSpan elapsed, IFormatProvider? provider = null)
    {
        provider ??= CultureInfo.CurrentCulture;

        // The total is used only when it is above zero, which also keeps out a missing total and
        // division by zero. Math.Min caps the percentage at 100 if more arrives than announced.
        // Integer division truncates, so 52,428,800 of 104,857,600 bytes shows "50.0 of 100.0 MB
        // (50%)" and 99.9% shows as 99.
        var text = total is > 0
            ? string.Format(provider, "Downloading update... {0:N1} of {1:N1} MB ({2}%)",
                received / BytesPerMb, total.Value / BytesPerMb, Math.Min(100, received * 100 / total.Value))
            : string.Format(provider, "Downloading update... {0:N1} MB", received / BytesPerMb);

        if (received <= 0 || elapsed < MinElapsedForRate)
        {
            return text;   // Not enough time has passed for a rate that means anything.
        }

        var bytesPerSecond = received / elapsed.TotalSeconds;

        // The unit switches at 1 MB/s. For example, 512,000 bytes/s shows as "500 KB/s".
        text += bytesPerSecond >= BytesPerMb
            ? string.Format(provider, ", {0:N1} MB/s", bytesPerSecond / BytesPerMb)
            : string.Format(provider, ", {0:N0} KB/s", bytesPerSecond / 1024);

        // There is no estimate once everything announced has arrived.
        if (total is > 0 && received < total)
        {
            text += ", " + TimeLeft((total.Value - received) / bytesPerSecond);
        }

        return text;
    }

    /// <summary>
    /// Math.Round rounds midpoints to even, so 150 s (2.5 min) shows "about 2 minutes" and 210 s
    /// (3.5 min) shows "about 4 minutes".
    /// </summary>
    private static string TimeLeft(double seconds) => seconds switch
    {
        < 60 => "less than a minute left",
        < 90 => "about 1 minute left",
        var s => $"about {(int)Math.Round(s / 60)} minutes left",
    };
}
