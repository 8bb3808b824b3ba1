using System;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The shared engine-run elapsed-time display format.
/// </summary>
public static class ElapsedText
{
    /// <summary>Elapsed display: `47.2s` under a minute, else `Nm Ns`.</summary>
    public static string Elapsed(TimeSpan elapsed) =>
        elapsed.TotalMinutes < 1.0
            ? $"{elapsed.TotalSeconds:0.0}s"
            : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
}

/// <summary>
/// The result of a batch analysis dispatch: manifest path, task count and failed count.
/// <see cref="FailedCount"/> counts analyses with a non-end_turn or absent
/// result line. Shared by `run-context` and `run-diagnostics`.
/// </summary>
public sealed record AnalysisBatchResultView(
    string? ManifestPath,
    int TaskCount,
    int FailedCount);
