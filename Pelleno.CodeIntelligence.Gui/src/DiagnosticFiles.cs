using System.Globalization;
using System.IO;

namespace Pelleno.CodeIntelligence.Gui;

/// <summary>Where Pelleno writes its own diagnostics.</summary>
/// <remarks>
/// Everything this shell produces - crash dumps and other diagnostic files - lands under the per-user local application data
/// folder, which needs no administrator rights and no knowledge of any project layout.
/// </remarks>
internal static class DiagnosticFiles
{
    /// <summary>%LOCALAPPDATA%\Pelleno Code Intelligence</summary>
    internal static string Directory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelleno Code Intelligence");

    /// <summary>The folder and how many diagnostic files it currently holds. Creates the folder if it is missing.</summary>
    internal static (string Path, int Files) Describe()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(DiagnosticFiles.Directory);
            // Only *.log files are counted; other files in the folder are ignored.
            return (DiagnosticFiles.Directory, System.IO.Directory.EnumerateFiles(DiagnosticFiles.Directory, "*.log").Count());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder is reported as holding zero files rather than throwing.
            return (DiagnosticFiles.Directory, 0);
        }
    }

    /// <summary>Writes a timestamped diagnostic file and returns its full path, or null when the folder cannot be written to.</summary>
    internal static string? TryWrite(string prefix, string contents)
    {
        // Only IO and access errors are swallowed; any other exception reaches the caller.
        try
        {
            System.IO.Directory.CreateDirectory(DiagnosticFiles.Directory);
            // The invariant culture keeps the timestamp digits and calendar the same under every
            // locale.
            string path = Path.Combine(DiagnosticFiles.Directory, $"{prefix}-{DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}.log");
            // The round-trip "o" timestamp inside the file records the local offset, which the
            // file name lacks.
            File.WriteAllText(path, $"{DateTime.Now:o}  {contents}{Environment.NewLine}");
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the log must not mask the original failure it was meant to describe.
            return null;
        }
    }
}
