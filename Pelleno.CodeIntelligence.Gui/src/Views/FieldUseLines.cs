using System.Collections.Generic;
using System.Linq;
using Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>One ListView row: a field its table exports, and what the code does with it.</summary>
public sealed record FieldUseRow(string FieldNo, string Name, string DeclaredInApp, string Code,
                                 string WhereUsed);

/// <summary>
/// Pure text derivations for the Fields tab. View-string shaping is not in the engine's
/// responsibility, so it lives here, testable without InvokeRequired or a window.
/// </summary>
internal static class FieldUseLines
{
    private const string NoSweep = "Open a project with a sweep to see field use.";

    /// <summary>The one-line status under the header. Empty -> no banner.</summary>
    public static string Status(SetupFieldUseView? v, bool hasSweep)
    {
        // No sweep, or no view yet.
        if (!hasSweep || v is null) return NoSweep;
        // Only the listed status words produce text; any other status yields an empty string,
        // which means no banner rather than the no-sweep hint.
        return v.Status switch
        {
            "no-export" =>
                "No Setup Tracker export is set for this project. Set setupExport.path in the "
                + "project's pelleno.config.json, or run `cci init --from-export`.",
            "not-exported" =>
                $"Table {string.Join(" ", new[] { v.TableId?.ToString(), v.TableName }.Where(s => !string.IsNullOrEmpty(s)))} is not in this export: "
                + $"{(v.Message ?? "").TrimEnd('.', ' ')}.",
            "table-unknown" => v.Message ?? "",
            "tables" => v.Tables.Count == 0
                ? "The export lists no exported table."
                : "Pick a table to see its populated fields and where the code uses each.",
            "shown" => v.Fields.Count == 0
                ? $"Table {v.TableId} {v.TableName} has no populated field in this export."
                    + (v.TableNote is not null ? " " + v.TableNote : "")
                : v.TableNote ?? "",
            _ => ""
        };
    }

    /// <summary>Text for the status line when the engine reports a structured error.</summary>
    public static string Error(string message) => $"Field use not available: {message}";

    /// <summary>Text for the status line when the engine refused to run.</summary>
    public static string Refused(string dialogText) => dialogText;

    /// <summary>The compact subheader above the field grid.</summary>
    public static string Header(SetupFieldUseView v) =>
        $"Company {v.Company}{(string.IsNullOrEmpty(v.EnvironmentType) ? "" : " (" + v.EnvironmentType + ")")}, "
        + $"export {v.ExportDate}, code sweep {v.SweepId}";

    /// <summary>
    /// Rows of the field grid, ordered as the engine sent them. Empty unless the table has
    /// something to show.
    /// </summary>
    public static IReadOnlyList<FieldUseRow> Rows(SetupFieldUseView v) =>
        v.Status != "shown" ? System.Array.Empty<FieldUseRow>() : v.Fields.Select(
            f => new FieldUseRow(f.FieldNo?.ToString() ?? "", f.FieldName, f.DeclaredInApp ?? "",
                                 CodeCell(f), WhereUsedCell(f))).ToList();

    private static string WhereUsedCell(SetupFieldUseRowView f)
    {
        // Use locations come first and guard lines follow, so the cell reads as uses, then guard
        // count, then sites.
        var lines = f.Uses.Select(Location).ToList();
        // A null guard list means guards were not recorded at all, which differs from an empty
        // list meaning recorded with none found.
        if (f.Guards is null)
        {
            // Guards were not recorded; the advice, when there is one, names the recording fix.
            if (f.UsesTotal > 0 && f.GuardsAdvice is not null) lines.Add("Guards: not recorded. " + f.GuardsAdvice);
        }
        else if (f.Guards.Count == 0)
        {
            // With advice present, "no guard site" covers only the recorded uses.
            if (f.UsesTotal > 0)
                lines.Add(f.GuardsAdvice is null
                    ? "Guards: none"
                    : "No guard site in the recorded uses; the others are not recorded. " + f.GuardsAdvice);
        }
        else
        {
            // The count line, then one line per guard site.
            lines.Add($"Guards: {f.Guards.Count} site(s)");
            lines.AddRange(f.Guards.Select(Guard));
            // Advice alongside found guards means the sites listed cover only part of the uses, so
            // the gap is stated after them.
            if (f.GuardsAdvice is not null) lines.Add("Guards not recorded for some uses. " + f.GuardsAdvice);
        }
        // Newline-joined so the cell shows one location or guard per line; no uses and no guard
        // line gives an empty cell.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// One guard line under a field row: app, object coordinates, function, the condition's
    /// line, and the raw condition text -- the user checks the value, the GUI does not interpret.
    /// </summary>
    public static string Guard(SetupFieldUseGuardView g)
    {
        // The two leading spaces indent guard lines under the use locations in the same cell.
        var line = $"  {g.AppName}, {g.ObjectKind} {g.ObjectId} {g.ObjectName}";
        if (!string.IsNullOrEmpty(g.CallerFunction)) line += ", " + g.CallerFunction;
        // The condition is shown verbatim and is not parsed or shortened here.
        return line + $", line {g.ConditionLine}, {g.Condition}";
    }

    /// <summary>Plain wording for the state words the tab has always shown.</summary>
    public static string StateWord(string state, string? weakUse, IReadOnlyList<string>? notVisibleApps = null)
    {
        // True when every not-visible app carries the basis-unknown marker.
        var notRead = notVisibleApps is not null
            && notVisibleApps.Count > 0 && notVisibleApps.All(a => a.EndsWith("(basis-unknown)", System.StringComparison.Ordinal));

        // Unknown state words pass through unchanged, so a new engine state still shows something.
        var word = state switch
        {
            "readers" => "has readers",
            "source-no-reader" => "no reader seen",
            "not-analysed" => notRead
                ? "not visible (how the app was read is not recorded)"
                : "not visible (app read from symbols)",
            "not-in-sweep" => "not in sweep",
            _ => state
        };
        // Weak-use markers are matched as ordinal substrings, so one weak-use value can add both
        // "via getter" and "by number", always in that order.
        var weakWords = new List<string>();
        if (weakUse is not null && weakUse.Contains("getter", System.StringComparison.Ordinal)) weakWords.Add("via getter");
        if (weakUse is not null && weakUse.Contains("byNumber", System.StringComparison.Ordinal)) weakWords.Add("by number");
        // Example: "readers" with weak use containing both markers gives "has readers (via getter,
        // by number)".
        return weakWords.Count == 0 ? word : word + " (" + string.Join(", ", weakWords) + ")";
    }

    /// <summary>
    /// The table-picker selection for a remembered table: its index in the included table
    /// list, or null when the remembered id is not among them.
    /// </summary>
    public static int? PickerSelection(IReadOnlyList<SetupTableChoiceView> tables, int? selected)
    {
        // No remembered table gives no selection rather than index 0.
        if (selected is null) return null;
        // The first matching table id wins if the list repeats one.
        for (int i = 0; i < tables.Count; i++) if (tables[i].TableId == selected) return i;
        return null;
    }

    /// <summary>
    /// One uses location under a field row: object coordinates, function, line, access kinds.
    /// </summary>
    public static string Location(SetupFieldUseLocationView u)
    {
        // Unlike Guard, a use location has no leading indent and no app name.
        var line = $"{u.ObjectKind} {u.ObjectId} {u.ObjectName}";
        if (!string.IsNullOrEmpty(u.CallerFunction)) line += ", " + u.CallerFunction;
        // The line number is optional; a use without one still gets a row.
        if (u.Line is int l) line += $", line {l}";
        if (u.AccessKinds is { Count: > 0 } kinds) line += " (" + string.Join(", ", kinds) + ")";
        return line;
    }

    /// <summary>
    /// The state word always comes first; the count, unreadable apps and note lines are added only
    /// when present.
    /// </summary>
    private static string CodeCell(SetupFieldUseRowView f)
    {
        var lines = new List<string> { StateWord(f.State, f.WeakUse, f.NotVisibleApps) };
        // Example: 1 gives "1 use", 3 gives "3 uses"; zero adds no count line.
        if (f.UsesTotal > 0) lines.Add(f.UsesTotal == 1 ? "1 use" : $"{f.UsesTotal} uses");
        if (f.NotVisibleApps.Count > 0) lines.Add("Code not read in: " + string.Join("; ", f.NotVisibleApps));
        if (f.Note is not null) lines.Add(f.Note);
        return string.Join("\n", lines);
    }
}
