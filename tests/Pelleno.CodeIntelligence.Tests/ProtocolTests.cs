/*
 * Checks the wire protocol between GUI and host. Messages go through NdjsonWriter and NdjsonReader
 * as one JSON object per line. The EngineOps catalogue is compared by reflection against
 * EngineOps.All. It also checks the JSON names of the storage view and the wording
 * AnalysisStatusText builds from an analysis status view.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Pelleno.CodeIntelligence.EngineProtocol;
using Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Tests;

public class NdjsonTests
{
    /// <summary>
    /// The source-generated context supplies the type info that every serialise and deserialise
    /// call here uses.
    /// </summary>
    private static readonly EngineProtocolJsonContext Json = EngineProtocolJsonContext.Default;

    [Fact]
    public async Task Messages_round_trip_one_line_each()
    {
        var stream = new MemoryStream();
        var writer = new NdjsonWriter(stream);
        // The path holds a backslash and a newline; JSON escaping keeps each message on one line,
        // so two writes give exactly two lines.
        var call = new GuiMessage("call", 7, "hello", JsonSerializer.SerializeToElement(new PathArgs("C:\\p\nq"), Json.PathArgs));
        var error = new HostMessage("error", 7, Error: new HostError("exception", "System.IO.IOException", "disk full", "log"));
        await writer.WriteAsync(call, Json.GuiMessage);
        writer.Write(error, Json.HostMessage);

        var text = Encoding.UTF8.GetString(stream.ToArray());
        Assert.Equal(2, text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.EndsWith("\n", text);

        stream.Position = 0;
        var reader = new NdjsonReader(stream);
        var readCall = await reader.ReadAsync(Json.GuiMessage);
        // Args are cleared before comparing and then checked by deserialising, because the element
        // read back belongs to another JSON document.
        Assert.Equal(call with { Args = null }, readCall! with { Args = null });
        Assert.Equal("C:\\p\nq", readCall.Args!.Value.Deserialize(Json.PathArgs)!.Path);
        Assert.Equal(error, await reader.ReadAsync(Json.HostMessage));
        // Once the stream is used up, ReadAsync returns null rather than throwing.
        Assert.Null(await reader.ReadAsync(Json.HostMessage));
    }

    [Fact]
    public async Task Blank_lines_are_skipped_and_a_malformed_line_throws()
    {
        // The leading blank lines are skipped, and the omitted fields take their defaults. The
        // broken line then throws a JsonException or a subclass.
        var reader = new NdjsonReader(new MemoryStream(Encoding.UTF8.GetBytes("\n\n{\"kind\":\"cancel\",\"id\":3}\n{not json\n")));
        Assert.Equal(new GuiMessage("cancel", 3), await reader.ReadAsync(Json.GuiMessage));
        await Assert.ThrowsAnyAsync<JsonException>(() => reader.ReadAsync(Json.GuiMessage));
    }
}

public class CatalogueTests
{
    [Fact]
    public void Every_op_stands_in_All_once_and_only_select_and_storage_replay()
    {
        // Collects the value of every public static field of EngineOps whose type implements
        // IEngineOp.
        var fields = typeof(EngineOps).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => typeof(IEngineOp).IsAssignableFrom(f.FieldType))
            .Select(f => (IEngineOp)f.GetValue(null)!).ToList();

        // Each field's object must appear in All exactly once by reference, every name must be
        // distinct, and only StorageApply and ProjectSelect may replay on restart. Both sides are
        // sorted, so order does not matter.
        Assert.Equal(fields.Count, EngineOps.All.Count);
        Assert.All(fields, op => Assert.Single(EngineOps.All, o => ReferenceEquals(o, op)));
        Assert.Equal(EngineOps.All.Count, EngineOps.All.Select(o => o.Name).Distinct().Count());
        Assert.Equal(
            new[] { EngineOps.StorageApply.Name, EngineOps.ProjectSelect.Name }.Order(),
            EngineOps.All.Where(o => o.ReplayOnRestart).Select(o => o.Name).Order());
    }

    [Fact]
    public void Storage_views_use_their_wire_names()
    {
        // The properties serialise as "root" and "temp", a null temp is written as null, and the
        // backslash is doubled.
        var json = JsonSerializer.Serialize(new StorageEffectiveView("D:\\cci", null), EngineProtocolJsonContext.Default.StorageEffectiveView);
        Assert.Equal("{\"root\":\"D:\\\\cci\",\"temp\":null}", json);
    }
}

public class AnalysisStatusTextTests
{
    /// <summary>
    /// Builds a view from counts; every count not passed is 0, and the listed rows are copies of
    /// one "missing" row.
    /// </summary>
    private static AnalysisStatusView View(int objects, int current = 0, int missing = 0, int orphans = 0,
        int rowsTotal = 0, int rows = 0) =>
        new("C:\\a", true, "S1", objects, current, 0, 0, missing, 0, rowsTotal,
            Enumerable.Repeat(new AnalysisStatusRowView(11, 50100, "H", "App", "missing", ""), rows).ToList(),
            orphans, "Advice.");

    [Fact]
    public void Header_words_each_state()
    {
        // With no objects the header is just the advice, and any orphan line follows it.
        Assert.Equal("Advice.", AnalysisStatusText.Header(View(0), "R"));
        Assert.Equal("Advice.\n2 file(s) in the analysis folder belong to no object of this sweep.",
            AnalysisStatusText.Header(View(0, orphans: 2), "R"));

        // With every object missing, the header says there is no analysis yet and points to Build
        // Tasks. For a pipeline sweep that pointer is replaced by pipeline wording.
        var project = AnalysisStatusText.Header(View(3, missing: 3), "R");
        Assert.StartsWith("No analysis yet. 3 customer object(s) in sweep S1", project);
        Assert.Contains("Build Tasks button", project);
        Assert.EndsWith("\nAdvice.", project);
        var pipeline = AnalysisStatusText.Header(View(3, missing: 3), "R", externalSweep: true);
        Assert.Contains("comes from a pipeline", pipeline);
        Assert.DoesNotContain("Build Tasks", pipeline);

        // With mixed counts the order is: count line, orphan line, then the advice.
        var counts = AnalysisStatusText.Header(View(4, current: 3, missing: 1, orphans: 1), "R");
        Assert.StartsWith("Sweep S1: 4 customer object(s). fresh 3, stale 0, missing 1,", counts);
        Assert.Contains("\n1 file(s) in the analysis folder belong to no object of this sweep.\nAdvice.", counts);
    }

    [Fact]
    public void CutNote_counts_the_unlisted_rows()
    {
        // The note counts rowsTotal minus the rows listed: 2 of 2 gives no note, and 5 total with
        // 2 listed gives "3 more".
        Assert.Null(AnalysisStatusText.CutNote(View(4, rowsTotal: 2, rows: 2)));
        Assert.StartsWith("3 more object(s) not listed", AnalysisStatusText.CutNote(View(4, rowsTotal: 5, rows: 2)));
    }
}
