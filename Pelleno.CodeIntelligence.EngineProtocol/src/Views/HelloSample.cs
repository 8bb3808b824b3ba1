using System;
using System.Globalization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// A deterministic, locale-sensitive computation: a thousands-grouped decimal, a general date/time, and a long date.
/// </summary>
public static class HelloSample
{
    /// <summary>
    /// Formats under the current thread culture, so the result follows whatever culture the process
    /// runs with.
    /// </summary>
    public static string Compute()
    {
        // The three decimals round to two under N2, so a culture's rounding and separators both
        // show.
        const double amount = 1234567.891;
        // The date and time are fixed so two sides formatting the same culture produce identical
        // text to compare.
        var instant = new DateTime(2026, 10, 24, 13, 5, 0, DateTimeKind.Unspecified);
        // Midnight with zero offset keeps the long date on the same calendar day as the other
        // value.
        var otherInstant = new DateTimeOffset(2026, 10, 24, 0, 0, 0, TimeSpan.Zero);
        // N2 = a thousands-grouped number rounded to two decimals, "g" = general short date and time, "D" = long date
        return amount.ToString("N2") + "|" + instant.ToString("g") + "|" + otherInstant.ToString("D");
    }

    /// <summary>
    /// Same computation under an explicit culture.
    /// </summary>
    public static string Compute(CultureInfo culture)
    {
        const double amount = 1234567.891;
        var instant = new DateTime(2026, 10, 24, 13, 5, 0, DateTimeKind.Unspecified);
        var otherInstant = new DateTimeOffset(2026, 10, 24, 0, 0, 0, TimeSpan.Zero);
        // Keep these values and formats identical to the parameterless overload, or the two
        // samples stop matching.
        return amount.ToString("N2", culture) + "|" + instant.ToString("g", culture) + "|" + otherInstant.ToString("D", culture);
    }
}
