namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>Arguments for the <c>record_recent_project</c> & <c>record_recent_artifact</c> capabilities (path-first, then two-tier File).</summary>
public sealed record RecordRecentProjectArgs(string ProjectRoot, string File);

/// <summary>
/// Shares the summary above with RecordRecentProjectArgs and adds ArtifactPath between ProjectRoot
/// and File. Each positional parameter becomes a public property whose name System.Text.Json uses
/// for the JSON field unless a naming policy is set, and deserialization binds constructor
/// parameters by name. Renaming a parameter changes the protocol shape for callers; reordering
/// changes only positional construction in code.
/// </summary>
public sealed record RecordRecentArtifactArgs(string ProjectRoot, string ArtifactPath, string File);

/// <summary>Arguments for the <c>export_match</c> capability.</summary>
public sealed record ExportMatchArgs(string RegistersRoot, string ProjectRoot);

/// <summary>One app's Step 1 match line — export-proposed vs sweep-classified (the swept verdict wins).</summary>
public sealed record ExportMatchRowView(
    string AppId, string Name, string ExportVersion, string SweptVersion, string Kind, string Note);

/// <summary>Step 1 reconciliation — the deployed app set (the capability export) against the IIS sweep.
/// Both matchers: export-id→sweep-id first, then (app_id, environment) as fallback.</summary>
public sealed record ExportMatchView(
    bool HasExport,
    string ExportFolder,
    string NoExportMessage,
    string Company,
    string ExportDate,
    string SweepId,
    int RowsTotal,
    int VersionDiffers,          // matched on environment but the version differs — intended/unintended; the audit's job
    int InExportNotInSweep,      // deployed-plan apps the sweep didn't see (replaced sites / sweep coverage)
    int InSweepNotInExport,      // swept sites the export doesn't account for (explicit Not deployed rows count here)
    IReadOnlyList<ExportMatchRowView> Rows,
    string MismatchAdvice,       // for a disposable project whose export was deployed elsewhere
    string? EnvironmentType = null);  // operator-declared env (bound projects only); a divergent declaration names the condition
