using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The live progress renderer's state, as one update is rendered — the bar's percent,
/// the ETA's remaining seconds, and whether a timing baseline could seed it.
/// </summary>
/// <param name="BarOnly">
/// True for an extraction bar: show the bar alone, with no elapsed/ETA badge.
/// </param>
public sealed record SweepProgressView(
    int Percent,          // 0..100
    double? RemainingSeconds,   // null while no ETA can be derived
    bool HasBaseline,
    bool BarOnly = false);

/// <summary>
/// The live context/diagnostics promote gates — each `true` once a diagnostics report
/// has been promoted / a promoted run has started its site build.
/// </summary>
public sealed record SweepFlagsView(
    bool? Promoted,
    bool? SiteBuildStarted);

/// <summary>
/// The terminal-adoption arguments of one engine run: `DiagnosticsSet` tells whether
/// a diagnostics report was adopted; `RegistersRoot`/`SiteDir` are set only after a
/// publish. `Diagnostics` is the diagnostics report itself.
/// </summary>
public sealed record SweepAdoptView(
    bool DiagnosticsSet,
    DiagnosticsReportView? Diagnostics,
    string? RegistersRoot,
    string? SiteDir);

/// <summary>
/// Arguments of `context-extract`; `Force` discards and rebuilds completed extractions.
/// </summary>
public sealed record ExtractArgs(
    string AlPackagesDir,
    string OutputRoot,
    bool Force);

/// <summary>
/// The extraction summary `context-extract` reports: per app its file name, status
/// and AL file count.
/// </summary>
public sealed record ExtractionSummaryView(
    IReadOnlyList<ExtractedAppView> Apps);

/// <summary>
/// One entry of <see cref="ExtractionSummaryView"/>. `Status` is
/// `fresh`/`skipped`/`refreshed`/`reused`.
/// </summary>
public sealed record ExtractedAppView(
    string AppFile,
    string Status,
    int? AlFileCount);

/// <summary>
/// Arguments of `tasks-plan`'s registers mode. `Limit` is the per-engine slot cap,
/// or null for none.
/// </summary>
public sealed record TasksPlanArgs(
    string RegistersRoot,
    string Purpose,
    string? Topic,
    string? App,
    int? Limit);
