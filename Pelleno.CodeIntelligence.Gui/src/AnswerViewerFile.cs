/*
 * Checks whether a path names an answer viewer file that the GUI can open. It returns an E-coded
 * message for the first check that fails, or null when every check passes. The checks run from
 * cheapest to most costly: the file exists, its extension is .html or .htm in any case, its size
 * is within the limit, and its text contains the data block marker. The size check comes before
 * the full read, so an oversized file is never loaded.
 */
using System.IO;

namespace Pelleno.CodeIntelligence.Gui;

public static class AnswerViewerFile
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes; the test is strictly greater-than, so a file of exactly
    /// this size passes.
    /// </summary>
    public const long MaxBytes = 16L * 1024 * 1024;

    private const string DataBlockMarker = "id=\"cci-answer\"";

    public static string? Refusal(string path)
    {
        if (!File.Exists(path))
            return $"E-VIEWER-FILE-MISSING: {path} does not exist. Pick a file written by `cci viewer`.";

        var extension = Path.GetExtension(path);
        if (!extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
        {
            return $"E-VIEWER-FILE-NOT-HTML: {Path.GetFileName(path)} is not an .html file. Pick a file written by `cci viewer`.";
        }

        var length = new FileInfo(path).Length;
        if (length > MaxBytes)
        {
            return $"E-VIEWER-FILE-TOO-LARGE: {Path.GetFileName(path)} is {length:N0} bytes, over the {MaxBytes:N0} byte limit `cci viewer` writes. It was not written by `cci viewer`.";
        }

        var html = File.ReadAllText(path);
        // Ordinal and case-sensitive, quotes included: an attribute written as ID="cci-answer" or
        // with single quotes does not match.
        if (!html.Contains(DataBlockMarker, StringComparison.Ordinal))
        {
            return $"E-VIEWER-FILE-NOT-A-VIEWER: {Path.GetFileName(path)} has no answer data block ({DataBlockMarker}). Pick a file written by `cci viewer`.";
        }

        return null;
    }
}
