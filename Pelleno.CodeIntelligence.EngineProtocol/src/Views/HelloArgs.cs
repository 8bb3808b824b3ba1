using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The host's <c>hello.info</c> arguments: the protocol and product versions plus the culture and UI culture.
/// </summary>
public sealed record HelloArgs(int ProtocolVersion, string ProductVersion, string Culture, string UiCulture);

/// <summary>
/// The host's <c>hello.info</c> result, including a formatted <c>Sample</c> (see <see cref="HelloSample"/>).
/// </summary>
public sealed record HelloResult(int ProtocolVersion, string ProductVersion, string Culture, string UiCulture, string Sample);

/// <summary>
/// The <c>diagnostics.run</c> arguments: which repo root the host must evaluate.
/// </summary>
public sealed record DiagnosticsRunArgs(string RepoRoot);

/// <summary>
/// Which package source produced the numbers, with the advice text shown for it.
/// </summary>
public sealed record DiagnosticsPackageSourceView(string Kind, string Advice)
{
    /// <summary>
    /// These strings are compared across the process boundary, so renaming either breaks the other
    /// side.
    /// </summary>
    public const string PinnedBaselineKind = "pinned-baseline";
    public const string OwnPackagesKind = "own-alpackages";
}

/// <summary>One published diagnostic.</summary>
public sealed record DiagnosticEntryView(string File, int Line, string Code, string Severity, string Message);

/// <summary>
/// One app's published result: the compile outcome, a describe text, and each error/warning entry.
/// </summary>
public sealed record AppDiagnosticsView(string AppName, bool? Compiles, string? DescribeText, IReadOnlyList<DiagnosticEntryView> Diagnostics);

/// <summary>Workspace-wide totals, including how many apps contributed no compiler counts at all.</summary>
public sealed record DiagnosticsTotalsView(int? Errors, int? Warnings, int Apps, int AppsWithoutCounts, string Advice);
