/*
 * Checks GUI-side rules that need no host process. It covers how host errors turn back into
 * exceptions, where the host executable is looked for and its version check, which viewer files
 * may be opened, which editor requests from a site page are acted on, how field use is worded, and
 * how tab cycling wraps.
 */
using System.Text.Json;
using Pelleno.CodeIntelligence.EngineProtocol;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui;
using Pelleno.CodeIntelligence.Gui.Engine;
using Pelleno.CodeIntelligence.Gui.Views;

namespace Pelleno.CodeIntelligence.Tests;

public class RehydrateTests
{
    [Fact]
    public void Each_error_kind_becomes_the_exception_the_views_catch()
    {
        // A "licence" error becomes a LicenceRefusedException carrying the third field as dialog
        // text and the fourth as log text. A "canceled" error becomes an
        // OperationCanceledException.
        var licence = Assert.IsType<LicenceRefusedException>(
            EngineExceptions.Rehydrate(new HostError("licence", "", "Sign in to sweep.", "licence: none")));
        Assert.Equal(("Sign in to sweep.", "licence: none"), (licence.DialogText, licence.LogText));
        Assert.IsType<OperationCanceledException>(EngineExceptions.Rehydrate(new HostError("canceled", "", "stopped")));

        // For "exception", a recognised .NET type name is rebuilt as that type with the host's
        // message.
        var known = EngineExceptions.Rehydrate(new HostError("exception", "System.IO.FileNotFoundException", "no file"));
        Assert.Equal((typeof(FileNotFoundException), "no file"), (known.GetType(), known.Message));
        // The engine's own type is not recognised, so the type chain is walked in order.
        // InvalidOperationException is the first recognised entry, ahead of System.Exception.
        var chained = EngineExceptions.Rehydrate(new HostError("exception", "Engine.NoSweepException", "E-NO-SWEEP: none",
            TypeChain: ["Engine.EngineException", "System.InvalidOperationException", "System.Exception"]));
        Assert.Equal((typeof(InvalidOperationException), "E-NO-SWEEP: none"), (chained.GetType(), chained.Message));
        // When the chain offers only System.Exception, the result is an EngineApiException with
        // the message kept.
        var unknown = EngineExceptions.Rehydrate(new HostError("exception", "Engine.Odd", "odd", TypeChain: ["System.Exception"]));
        Assert.Equal((typeof(EngineApiException), "odd"), (unknown.GetType(), unknown.Message));
    }
}

public class GuiRulesTests
{
    [Fact]
    public void Locator_prefers_the_host_beside_the_gui_and_names_it_when_missing()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var beside = Path.Combine(dir, EngineProtocol.EngineProtocol.HostExeName);
        var sub = Path.Combine(dir, "engine-host", EngineProtocol.EngineProtocol.HostExeName);

        // With no host in either place, the error names the path beside the GUI. Empty files are
        // enough to be found, and the file beside the GUI wins over the engine-host subfolder.
        var missing = Assert.Throws<EngineHostUnavailableException>(() => EngineHostLocator.Resolve(dir));
        Assert.Contains(beside, missing.Message);
        Directory.CreateDirectory(Path.GetDirectoryName(sub)!);
        File.WriteAllText(sub, "");
        Assert.Equal(sub, EngineHostLocator.Resolve(dir));
        File.WriteAllText(beside, "");
        Assert.Equal(beside, EngineHostLocator.Resolve(dir));
    }

    [Fact]
    public void VersionCheck_refuses_another_version()
    {
        var path = typeof(GuiRulesTests).Assembly.Location;
        EngineHostLocator.VersionCheck(path, new Version(1, 0, 0, 0));
        Assert.Throws<EngineHostUnavailableException>(() => EngineHostLocator.VersionCheck(path, new Version(1, 0, 0, 1)));
    }

    [Fact]
    public void AnswerViewerFile_refuses_all_but_a_viewer_page()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string Write(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }

        // Each refusal code is checked in turn: a missing file, a .txt extension, one byte over
        // MaxBytes, and HTML without the cci-answer script. "c.HTM" passes, so the extension test
        // ignores case and accepts .htm.
        Assert.StartsWith("E-VIEWER-FILE-MISSING", AnswerViewerFile.Refusal(Path.Combine(dir, "none.html")));
        Assert.StartsWith("E-VIEWER-FILE-NOT-HTML", AnswerViewerFile.Refusal(Write("a.txt", "")));
        var big = Write("big.html", "");
        using (var f = File.OpenWrite(big)) f.SetLength(AnswerViewerFile.MaxBytes + 1);
        Assert.StartsWith("E-VIEWER-FILE-TOO-LARGE", AnswerViewerFile.Refusal(big));
        Assert.StartsWith("E-VIEWER-FILE-NOT-A-VIEWER", AnswerViewerFile.Refusal(Write("b.html", "<html></html>")));
        Assert.Null(AnswerViewerFile.Refusal(Write("c.HTM", "<script id=\"cci-answer\"></script>")));
    }

    /// <summary>
    /// Records the last requested open instead of launching an editor; null means nothing was
    /// opened.
    /// </summary>
    private sealed class RecordingLauncher : IEditorLauncher
    {
        public (string Path, int Line)? Opened;
        public void Open(string absolutePath, int line) => Opened = (absolutePath, line);
    }

    [Fact]
    public void SiteEditorBridge_opens_only_an_al_file_in_the_project_from_a_site_page()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var site = Path.Combine(root, "site");
        Directory.CreateDirectory(Path.Combine(root, "src"));
        Directory.CreateDirectory(site);
        File.WriteAllText(Path.Combine(root, "src", "A.al"), "");
        var page = new Uri(Path.Combine(site, "index.html")).AbsoluteUri;
        var launcher = new RecordingLauncher();
        var bridge = new SiteEditorBridge(launcher);

        // A ".." segment, an absolute path and a page outside the site folder are each refused
        // with their own reason, and none of them reaches the launcher.
        Assert.Equal("file path contains '..'", bridge.Handle("{\"file\":\"src/../../x.al\",\"line\":1}", page, root, site).Refusal);
        Assert.Equal("file path is not relative", bridge.Handle("{\"file\":\"/etc/x.al\",\"line\":1}", page, root, site).Refusal);
        Assert.Equal("message came from outside the site folder",
            bridge.Handle("{\"file\":\"src/A.al\",\"line\":1}", new Uri(Path.Combine(root + "2", "index.html")).AbsoluteUri, root, site).Refusal);
        Assert.Null(launcher.Opened);

        // The relative file is resolved under the project root, and the requested line is passed
        // on unchanged.
        Assert.True(bridge.Handle("{\"file\":\"src/A.al\",\"line\":12}", page, root, site).Opened);
        Assert.Equal((Path.Combine(root, "src", "A.al"), 12), launcher.Opened);
    }

    [Fact]
    public void FieldUse_status_and_rows_follow_the_view()
    {
        var use = new SetupFieldUseLocationView("App", "Codeunit", 50100, "Posting", "OnRun", 42, ["read"]);
        var field = new SetupFieldUseRowView(5, "Code", "", "readers", "getter", [], "", 1, [use], Guards: []);
        SetupFieldUseView View(string status, params SetupFieldUseRowView[] fields) =>
            new(status, "", "CRONUS", "2026-01-01", "S1", [], 18, "Customer", fields);

        // Without a sweep the prompt is shown even when fields exist. With a sweep and no fields,
        // the message names table 18 Customer. Status "tables" yields no rows.
        Assert.Equal("Open a project with a sweep to see field use.", FieldUseLines.Status(View("shown", field), hasSweep: false));
        Assert.Equal("Table 18 Customer has no populated field in this export.", FieldUseLines.Status(View("shown"), hasSweep: true));
        Assert.Empty(FieldUseLines.Rows(View("tables", field)));

        var row = Assert.Single(FieldUseLines.Rows(View("shown", field)));
        // The row joins the reader kind, the getter and the use count into one cell, and words
        // each use location with its line and access. An empty guard list reads "Guards: none".
        Assert.Equal(new FieldUseRow("5", "Code", "", "has readers (via getter)\n1 use\n",
            "Codeunit 50100 Posting, OnRun, line 42 (read)\nGuards: none"), row);
    }

    [Fact]
    public void TabCycle_wraps_both_ways()
    {
        // NextIndex takes the current index, the tab count and the step. From 2 of 3 forward it
        // wraps to 0, and from 0 back it wraps to 2. The test also expects 1 when starting from
        // -1, and -1 when there is only one tab.
        Assert.Equal(0, TabCycle.NextIndex(2, 3, 1));
        Assert.Equal(2, TabCycle.NextIndex(0, 3, -1));
        Assert.Equal(1, TabCycle.NextIndex(-1, 3, 1));
        Assert.Equal(-1, TabCycle.NextIndex(0, 1, 1));
    }
}
