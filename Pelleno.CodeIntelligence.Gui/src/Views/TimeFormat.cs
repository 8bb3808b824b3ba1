using System;
namespace Pelleno.CodeIntelligence.Gui.Views;
/// <summary>
/// Elapsed-time wording: whole minutes and seconds from one minute up,
/// tenths of a second below that.
/// </summary>
public static class TimeFormat
{
    /// <summary>
    /// At exactly 60 s the output is "1m 0s". 59.96 s rounds to "60.0s", not "1m 0s". For 125.4 s
    /// the output is "2m 5s"; for 12.34 s it is "12.3s". Negative spans fall to the seconds branch.
    /// </summary>
    public static string Elapsed(TimeSpan elapsed) =>
        elapsed.TotalMinutes >= 1
            ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
            : $"{elapsed.TotalSeconds:0.0}s";
}
