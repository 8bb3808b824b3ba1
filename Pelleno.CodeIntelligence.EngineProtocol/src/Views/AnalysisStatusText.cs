namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The analysis view's wording: the header, the status labels and the row lines.
/// </summary>
public static class AnalysisStatusText
{
    /// <summary>
    /// The opening words of the header when no object of the sweep has any analysis yet.
    /// </summary>
    public const string NoAnalysisYet = "No analysis yet.";

    /// <summary>
    /// True when a sweep's objects exist but none carries any analysis: every one is
    /// missing and the folder holds no orphan files.
    /// </summary>
    public static bool IsNoAnalysisYet(AnalysisStatusView v) =>
        v.ObjectsTotal > 0 &&
        v.Current + v.Stale + v.PendingAi + v.Unreadable == 0 &&
        v.OrphanFilesTotal == 0;

    /// <summary>The bucket label for an entry's status, including pending-ai's long form.</summary>
    public static string StateLabel(string status) => status switch
    {
        "current" => "fresh",
        "stale" => "stale",
        "missing" => "missing",
        "pending-ai" => "missing (file open, no AI text yet)",
        "unreadable" => "unreadable",
        _ => status,
    };

    /// <summary>The object type's name for its number.</summary>
    public static string TypeName(int objectType) => objectType switch
    {
        10 => "Table",
        11 => "Codeunit",
        12 => "Page",
        13 => "Report",
        14 => "Query",
        15 => "XmlPort",
        16 => "PageExtension",
        17 => "TableExtension",
        19 => "ControlAddIn",
        22 => "Enum",
        23 => "EnumExtension",
        25 => "Interface",
        26 => "PermissionSet",
        27 => "ReportExtension",
        28 => "PermissionSetExtension",
        _ => $"Type {objectType}",
    };

    /// <summary>One row's object line: "Codeunit 50100 My Handler (My App)".</summary>
    public static string RowObject(AnalysisStatusRowView r) =>
        $"{TypeName(r.ObjectType)} {r.ObjectId} {r.ObjectName} ({r.AppName})";

    /// <summary>The cci command that stages analysis tasks for this folder.</summary>
    public static string CreateCommand(string registersRoot, string analysisDir) =>
        $"cci analysis-batch \"{registersRoot}\" <tasksDir> \"{analysisDir}\" <batchDir> --purpose analysis";

    /// <summary>
    /// The view's header: the status summary, a line on orphan files, and the advice.
    /// </summary>
    public static string Header(AnalysisStatusView v, string registersRoot, bool externalSweep = false)
    {
        var text = HeaderBody(v, registersRoot, externalSweep);
        // Orphan files are reported after the body in every branch, including the empty sweep,
        // because they are counted apart from the objects.
        if (v.OrphanFilesTotal > 0)
            text += $"\n{v.OrphanFilesTotal} file(s) in the analysis folder belong to no object of this sweep.";
        // The advice is added only when objects exist, since HeaderBody has already returned it as
        // the whole body when ObjectsTotal is 0. Blank or whitespace advice adds no empty line.
        if (!string.IsNullOrWhiteSpace(v.Advice) && v.ObjectsTotal > 0)
            text += "\n" + v.Advice;
        return text;
    }

    private static string HeaderBody(AnalysisStatusView v, string registersRoot, bool externalSweep)
    {
        // With no objects, the advice alone is the body. Header then leaves the advice out, so it
        // is not shown twice.
        if (v.ObjectsTotal == 0)
            return v.Advice;

        // This is checked before the counts branch. When every object is missing and no orphan
        // files exist, the header offers a way to create tasks instead of a row of zeros.
        if (IsNoAnalysisYet(v))
        {
            var intro = $"{NoAnalysisYet} {v.ObjectsTotal} customer object(s) in sweep {v.SweepId} have no analysis file in {v.AnalysisDir}.\n";
            var command = CreateCommand(registersRoot, v.AnalysisDir);
            // A pipeline sweep cannot be staged from here, so it gets only the command and no
            // mention of the button.
            return externalSweep
                ? intro + "This sweep comes from a pipeline, so tasks cannot be staged here. Run: " + command
                : intro + "Create tasks with the Build Tasks button below, or: " + command;
        }

        // Every count is printed, zeros included, so the layout stays the same from sweep to
        // sweep; for example, 40 objects could read "fresh 30, stale 6, missing 3, ... unreadable
        // 1".
        var counts =
            $"Sweep {v.SweepId}: {v.ObjectsTotal} customer object(s). fresh {v.Current}, stale {v.Stale}, missing {v.Missing}, " +
            $"missing (file open, no AI text yet) {v.PendingAi}, unreadable {v.Unreadable}. Folder: {v.AnalysisDir}\n";
        return counts +
            "fresh: the analysis was written against this sweep's checksum for the app. stale: it was written against another checksum, or the file says so. missing: no analysis file.";
    }

    /// <summary>
    /// The note that a view lists fewer rows than it counts. Null when it lists them all.
    /// </summary>
    public static string? CutNote(AnalysisStatusView v) =>
        v.RowsTotal <= v.Rows.Count
            ? null
            : $"{v.RowsTotal - v.Rows.Count} more object(s) not listed; `cci analysis-check` lists them all.";
}
