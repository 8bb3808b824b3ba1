/*
 * Immutable positional records carrying the arguments and results for selecting and reloading a
 * project, opening an external sweep, and viewing configuration and project state; each compares
 * by value.
 */
using System;
using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record ProjectSelectArgs(string ProjectRoot);

/// <summary>
/// Record equality compares DependencySources by list reference, not by its elements, so two views
/// holding equal strings in separate lists are unequal.
/// </summary>
public sealed record SweepConfigView(string References, bool BuildSite, bool History, bool Diagnostics, int RetentionDays, IReadOnlyList<string> DependencySources, bool StandardApps, bool InstallSkills);

public sealed record BcConfigView(string? Version, string? Base, bool? EnforceMinorVersion);

public sealed record ProjectReloadArgs(string ProjectRoot);

public sealed record ProjectConfigResultView(string? ConfigError, ProjectConfigView Config);

public sealed record OpenExternalSweepArgs(string PathOrArchive, string? CacheRoot, string? RepoRoot);

public sealed record ProjectView(
    string? ConfigError,
    ProjectConfigView Config,
    string RegistersRoot,
    string SiteDir,
    bool HasSweep,
    bool HasSite,
    DiagnosticsReportView? Diagnostics,
    string? DiagnosticsProblem);
