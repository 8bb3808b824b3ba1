namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>A non-success exit from a BcSetup engine run.</summary>
/// <param name="Message">The stderr text, trailing blank lines dropped.</param>
/// <param name="ExitCode">The engine's exit code.</param>
public sealed record BcSetupErrorView(string Message, int ExitCode);

/// <summary>A clean verify outcome: the BcSetupLines text (the detected line, then any indented
/// experiment notes) OR a non-success exit. Exactly one of the two is set.</summary>
/// <param name="Lines">The stdout text, trailing blank lines dropped. Null on failure.</param>
/// <param name="Error">The failure view. Null on success.</param>
public sealed record BcSetupVerifyView(string[]? Lines, BcSetupErrorView? Error);

/// <summary>One shareable app-pack row — the dependency CONTRACT of a BcSetupOut, never a locator.</summary>
public sealed record BcSetupAppRowView(
    string Name,
    string Publisher,
    string Version,
    string Class,
    string From);

/// <summary>A clean preview outcome: the BcSetupOut.ExportLine side effect line, the notes, and the
/// shareable app rows, OR a non-success exit. Exactly one of the two is set.</summary>
public sealed record BcSetupPreviewView(
    string ExportLine,
    BcSetupAppRowView[] Apps,
    string[] Notes,
    BcSetupErrorView? Error);

/// <summary>A clean write outcome of a BcSetupOut: the manifest path, its action summary, the
/// per-app action lines, the manifest sweep line, the reference-bundle age advice, or a non-success
/// exit. Exactly one of the two is set.</summary>
/// <param name="Path">The manifest path the engine wired (BcSetupOut.ManifestPath).</param>
/// <param name="SummaryLine">A sentence over the whole run.</param>
/// <param name="NoteLines">Per-app action lines.</param>
/// <param name="SweepLine">The manifest sweep line, or null when there is none.</param>
/// <param name="AgeAdvice">Reference-bundle age advice, or null when there is none.</param>
public sealed record BcSetupWriteView(
    string Path,
    string SummaryLine,
    string[] NoteLines,
    string? SweepLine,
    string? AgeAdvice,
    BcSetupErrorView? Error);
