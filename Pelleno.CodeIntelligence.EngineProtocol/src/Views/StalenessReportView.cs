using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Result of <c>staleness_report_sweep</c>: the ORCHESTRATOR product — a pinned LATEST sweep's Tier-1
/// result joined to the project's Ring-1 customer-app manifest, as projected lines. Sweep STATE (missing,
/// or its granular staleness-basis record unreadable OR orthogonal to the sibling vessel) rides
/// <see cref="ExitReason"/> (<c>sweep_unavailable: …</c>, no join performed).
/// </summary>
public sealed record StalenessReportView(
    /// <summary>The pinned latest sweep's id (a <c>DriftSweepRecord.Id</c> for <c>app: self</c>).</summary>
    string SweepId,
    /// <summary>The computed drift count (baseline vs current comparable) — the header carries this count;
    /// the separate <c>[advisory]</c> customer-code impact lines below it do NOT move it.</summary>
    int DriftCount,
    /// <summary>The sweep's basis-pin exit (<c>basis_missing</c> / <c>engine_unavailable</c> / comparison
    /// / vessel metadata / not-applicable reasons, else empty).</summary>
    string ExitReason,
    /// <summary>This project's customer apps (Ring 1) — each with its manifest status vs the sweep.</summary>
    IReadOnlyList<StalenessAppView> CustomerApps,
    /// <summary>Host customer-app preprocessor-define changes vs the vessel's shared test-target define
    /// universe (host apps only).</summary>
    IReadOnlyList<PreprocessorChangeView> PreprocessorChanges,
    /// <summary>Actionable <c>[advisory]</c> reddening guidance for the preprocessor-define changes
    /// (empty when none).</summary>
    string PreprocessorAdvice,
    /// <summary>Host-app dependency drift vs the swept baseline (host apps only; empty for an
    /// expansion install, whose npm manifest is out of scope).</summary>
    IReadOnlyList<StalenessDependencyView> DependencyApps,
    /// <summary>Actionable <c>[advisory]</c> guidance for app.json <c>dependencies[]</c> drift (empty
    /// when none) — recommends bumping the pins to the vessel's current marketplace pins, never "pin or
    /// redefault".</summary>
    string DependencyAdvice,
    /// <summary>Extension-package drift vs the vessel's <c>appPackages.json</c> —
    /// any-changed project scope (every Ring-1 extension app); the count excludes unchanged.</summary>
    IReadOnlyList<StalenessPackageView> PackageChanges,
    /// <summary>Actionable <c>[advisory]</c> guidance for package drift (empty when none) — the
    /// extensions-doctor remediation.</summary>
    string PackageAdvice,
    /// <summary>Host-app packages with no source to compare against (unchecked, named); empty when none.</summary>
    IReadOnlyList<string> PinnedNotChecked,
    /// <summary>Baseline-aggregate lines — the manifest-wide preprocessor/dependency Tier-1
    /// background (<c>&lt;path&gt;: &lt;defines&gt;</c> / <c>&lt;path&gt;: &lt;package&gt; =
    /// &lt;ver&gt;</c>, <c>(swept …)</c> annotated), visually demarcated as NOT this project's customer-app
    /// changes. Empty when the sweep has none or is not the vessel scope.</summary>
    IReadOnlyList<string> BaselineLines,
    /// <summary>Customer-group project lines (<c>src/cus1</c>; member
    /// extension/dependency drift — pre-split or through submodule gitlink
    /// aggregation). Empty when the sweep has none or is not the vessel scope.</summary>
    IReadOnlyList<string> ProjectLines);

/// <summary>One project customer app's manifest status vs the pinned sweep, fail-visible:
/// each verdict carries its reason. <see cref="Status"/> vocabulary:
/// <c>inactive</c> / <c>fetch_failed</c> / <c>comparison_failed</c> / <c>not_in_sweep</c> /
/// <c>sweep_not_running</c> / <c>stepwise_* gap_notes</c> / <c>callgraph_skipped <i>reason</i></c> /
/// <c>swept</c>.</summary>
public sealed record StalenessAppView(string AppName, string Status);

/// <summary>A Host customer-app preprocessor-define change: the app's configured define set and
/// the vessel test-target's captured define universe.</summary>
public sealed record PreprocessorChangeView(
    string AppName,
    IReadOnlyList<string> Configured,
    IReadOnlyList<string> SweptDefined);

/// <summary>A Host-app <c>dependencies[]</c> drift finding — <c>unchanged</c> when both versions
/// agree, <c>package_only</c> when the mapped vessel package is absent (pin unchecked).</summary>
public sealed record StalenessDependencyView(
    string AppName,
    string Status,
    string SweptVersion,
    string CurrentVersion);

/// <summary>An extension-package drift finding — the installed
/// <c>%CF_ROOT%\.ai-management\appPackages.json</c> vs the App Projects approved-version baseline —
/// <c>unchanged</c> / <c>missing</c> (approved, not installed) / <c>not_in_baseline</c> (installed, not
/// approved).</summary>
public sealed record StalenessPackageView(
    string AppName,
    string PackageAppId,
    string PackageName,
    string Status,
    string SweptVersion,
    string CurrentVersion);
