using System;
using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>The outcome of sweeping the external-project registers library.</summary>
public sealed record OpenExternalSweepView(
    bool Opened,
    string? Problem,
    string RegistersRoot,
    DiagnosticsReportView? Diagnostics,
    string? DiagnosticsProblem);

/// <summary>Arguments for the baselines table.</summary>
public sealed record BaselinePanelArgs(string ConfigDir, BcConfigView Bc, DateTimeOffset? Now);

/// <summary>Arguments for the Paths panel (Settings → Paths).</summary>
public sealed record PathsArgs(string? ProjectIdentity);

/// <summary>The Paths panel's resolved folders.</summary>
/// <param name="RegistersRoot">Where the loose setup registers live (BC_REGISTERS_ROOT or ~/.bc-registers).</param>
/// <param name="SiteDir">Where the MkDocs report site is generated — copy this into an open Live Server.</param>
public sealed record PathsView(string RegistersRoot, string SiteDir);

/// <summary>Arguments for the folder inspector.</summary>
public sealed record PathArgs(string Path);

/// <summary>Whether a folder is a Business Central development project (it holds an app.json).</summary>
public sealed record AlFolderCheckView(bool IsProject, string Reason);

/// <summary>Plain text (a command's stdout). Exists because the protocol
/// serializer reflects only over named types — a bare string has no reflectable
/// schema — and because naming what a command returns keeps every command's
/// output in one place: here.</summary>
public sealed record TextView(string Text);

/// <summary>Arguments for "forget these projects".</summary>
public sealed record ForgetArgs(IReadOnlyList<string> ProjectRoots);

/// <summary>How a forget request ended.</summary>
/// <param name="Failures">Projects that could not be located — the caller reports
/// them; forgetting has no partial-display to fall back on.</param>
/// <param name="CacheEntriesRemoved">The shared clone cache entries removed.</param>
/// <param name="SetupSweepsRemoved">The setup-sweep registers removed — pinned so a
/// sweep does not resurrect the project the next reap finds unmodelled.</param>
public sealed record ForgetResultView(int Forgotten, int NothingStored, IReadOnlyList<string> Failures,
    int CacheEntriesRemoved, IReadOnlyList<string>? SetupSweepsRemoved = null);
