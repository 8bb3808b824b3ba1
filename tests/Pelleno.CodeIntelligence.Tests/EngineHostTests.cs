/*
 * Starts the engine host as a separate process and checks the GUI's engine calls against it:
 * project selection, settings, the licence refusal, updates, caches and opening an archived sweep.
 * The fixture gives the whole run a fresh temporary data folder and an update feed file through
 * environment variables, then installs a factory that launches the host from the test output
 * folder. Every test class in the "engine host" collection shares that one fixture, the static
 * EngineHostClient.Shared and the static AppState. xUnit runs a collection's tests one after
 * another, so these tests do not race on that state.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Tests;

/// <summary>
/// Points the GUI's shared engine client at the stand-in host built beside the tests, with its own
/// data folder and update feed.
/// </summary>
public sealed class EngineHostFixture
{
    /// <summary>
    /// Sets both environment variables before installing the transport factory, so a host launched
    /// later from this process starts with them already in place.
    /// </summary>
    public EngineHostFixture()
    {
        // A new temporary folder for each run keeps the data folder and the feed apart from
        // earlier runs.
        var home = Directory.CreateTempSubdirectory().FullName;
        // The host's LocalApplicationData, and so its data folder, follows XDG_DATA_HOME here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Feed = Path.Combine(home, "feed.json");
        // Nothing is written at this path here; the update test writes the feed file itself before
        // it asks for updates.
        Environment.SetEnvironmentVariable("PELLENO_UPDATE_FEED", Feed);
        // On Windows the host name is used as given; elsewhere its extension is dropped to match
        // the file name of the built executable.
        var host = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows()
            ? EngineProtocol.EngineProtocol.HostExeName : Path.GetFileNameWithoutExtension(EngineProtocol.EngineProtocol.HostExeName));
        // The transport is passed as a factory, so the host process starts only when the client
        // calls the lambda and not when the fixture is built.
        EngineHostClient.UseTransport(() => ProcessEngineTransport.Start(host));
    }

    public string Feed { get; }
}

/// <summary>
/// xUnit builds one EngineHostFixture for this collection and hands it to every test class that
/// joins by this name.
/// </summary>
[CollectionDefinition("engine host")]
public sealed class EngineHostCollection : ICollectionFixture<EngineHostFixture>;

[Collection("engine host")]
public class EngineHostTests(EngineHostFixture fixture)
{
    /// <summary>
    /// Each call makes a separate empty temporary folder, so tests never see each other's files.
    /// </summary>
    private static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void Start_shakes_hands_and_selects_a_project()
    {
        // Opens the connection to the host before the first engine call in this test.
        EngineHostClient.Shared.Start();
        var project = NewFolder();
        // A folder without app.json is refused, and the reason names the missing file; an app.json
        // holding only "{}" is then accepted.
        Assert.False(EngineApi.Project.IsAlProjectFolder(project, out var reason));
        Assert.Contains("app.json", reason);
        File.WriteAllText(Path.Combine(project, "app.json"), "{}");
        Assert.True(EngineApi.Project.IsAlProjectFolder(project, out _));

        // With no registers folder yet, selecting the project sets ProjectRoot and leaves
        // LastRegistersRoot and ResolvedConfig null.
        AppState.SelectProject(project);
        Assert.Equal((project, null, null), (AppState.ProjectRoot, AppState.LastRegistersRoot, AppState.ResolvedConfig));

        // The registers folder is created at the computed location with a current.txt, and the
        // project is selected again, because LastRegistersRoot is only set while a project is
        // being selected.
        var registers = AppState.ComputeRegistersRoot(project, null);
        Directory.CreateDirectory(registers);
        File.WriteAllText(Path.Combine(registers, "current.txt"), "S1");
        AppState.SelectProject(project);
        Assert.Equal(registers, AppState.LastRegistersRoot);
    }

    [Fact]
    public void Settings_save_load_and_keep_recent_projects()
    {
        var file = Path.Combine(NewFolder(), "settings.json");
        var root = NewFolder();
        // The spaces around the root show that Save trims the path: Load returns the root without
        // them.
        Assert.True(StorageOptions.Save(" " + root + " ", null, file));
        Assert.Equal(root, EngineApi.Settings.Load(file).StorageRoot);
        // The saved temp value was null, so passing "" for temp together with the same root counts
        // as no change.
        Assert.False(StorageOptions.WouldChange(root, "", file));
        Assert.Equal(root, EngineApi.Paths.OutputRoot());

        var max = EngineApi.Settings.MaxRecentProjects;
        // Records max + 1 projects, /p0 to /p{max}, one more than the list may hold, so the oldest
        // (/p0) drops out.
        for (var i = 0; i <= max; i++)
            EngineApi.Settings.RecordRecentProject($"/p{i}", file);
        // "/P3" differs from "/p3" only in case. It replaces "/p3" and moves to the front, so the
        // count stays at max. If max were 10: /p1 to /p10 remain after the loop, /p3 becomes /P3
        // at the front, and /p10 comes second.
        EngineApi.Settings.RecordRecentProject("/P3", file);
        var recent = EngineApi.Settings.Load(file).RecentProjects;
        Assert.Equal(max, recent.Count);
        Assert.Equal(["/P3", $"/p{max}"], recent.Take(2));
        Assert.DoesNotContain("/p3", recent);
        Assert.DoesNotContain("/p0", recent);
    }

    [Fact]
    public async Task The_licence_refuses_and_engine_errors_arrive_typed()
    {
        // The test expects no valid licence here. A sweep is then refused with a
        // LicenceRefusedException that carries the same dialog text Ensure returned.
        Assert.False(EngineApi.Licence.Check().IsValid);
        var ensure = EngineApi.Licence.Ensure();
        Assert.False(ensure.Allowed);
        var refused = await Assert.ThrowsAsync<LicenceRefusedException>(() => EngineApi.Sweep.PrepareAsync(NewFolder(), ""));
        Assert.Equal(ensure.DenialDialog, refused.DialogText);

        // An empty project path is rejected as an ArgumentException.
        Assert.Throws<ArgumentException>(() => EngineApi.Project.ReloadConfig(""));
    }

    [Fact]
    public async Task Updates_are_found_downloaded_verified_and_cancelled()
    {
        var folder = NewFolder();
        var installer = Path.Combine(folder, "setup.exe");
        // 200,000 random bytes stand behind the installer, and the release lists their SHA-256 as
        // hex taken from the file's file: URI.
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(installer, bytes);
        var release = new UpdateInfoView("1.0.1", new Uri(installer).AbsoluteUri, Convert.ToHexString(SHA256.HashData(bytes)), "", DateTimeOffset.UtcNow);
        File.WriteAllText(fixture.Feed, JsonSerializer.Serialize(new[] { release with { Version = "0.9" }, release }));

        var check = await EngineApi.Updates.CheckAsync(new Version(1, 0, 0, 0), 60);
        Assert.Equal((UpdateCheckStatusView.UpdateAvailable, "1.0.1"), (check.Status, check.Update!.Version));

        var progress = new List<DownloadProgressView>();
        var dest = EngineApi.Updates.NewInstallerPath(folder);
        // The progress callback adds each report to the list, and the last report is (200000,
        // 200000), the full length.
        var verified = await EngineApi.Updates.DownloadAsync(check.Update, dest, new SyncProgress<DownloadProgressView>(progress.Add));
        Assert.Equal(DownloadUpdateStatusView.Verified, verified.Status);
        Assert.Equal(bytes, File.ReadAllBytes(dest));
        Assert.Equal(new DownloadProgressView(bytes.Length, bytes.Length), progress.Last());

        // The hash "00" cannot equal the 64-digit digest, so the download ends as HashMismatch
        // instead of Verified.
        var mismatch = await EngineApi.Updates.DownloadAsync(check.Update with { Sha256 = "00" }, EngineApi.Updates.NewInstallerPath(folder));
        Assert.Equal(DownloadUpdateStatusView.HashMismatch, mismatch.Status);

        // The token is cancelled before the call, and the download reports Cancelled as a status
        // rather than throwing.
        using var cancelledToken = new CancellationTokenSource();
        cancelledToken.Cancel();
        var cancelled = await EngineApi.Updates.DownloadAsync(check.Update, EngineApi.Updates.NewInstallerPath(folder), null, cancelledToken.Token);
        Assert.Equal(DownloadUpdateStatusView.Cancelled, cancelled.Status);
    }

    [Fact]
    public async Task Caches_are_counted_and_cleared_and_projects_forgotten()
    {
        // The analysis cache gets one subfolder "a" holding a 100-byte file, plus a 50-byte file
        // "y". That makes 2 top-level entries and 150 bytes counted through the subfolder.
        var analysis = Path.Combine(DiagnosticFiles.Directory, "cache", "analysis");
        Directory.CreateDirectory(Path.Combine(analysis, "a"));
        File.WriteAllBytes(Path.Combine(analysis, "a", "x"), new byte[100]);
        File.WriteAllBytes(Path.Combine(analysis, "y"), new byte[50]);
        var caches = await EngineApi.Caches.DescribeAsync();
        Assert.Equal((2, 150L, analysis), (caches.Analysis.Entries, caches.Analysis.Bytes, caches.Analysis.Directory));
        var cleared = await EngineApi.Caches.ClearAllAsync();
        Assert.Equal((2, 150L), (cleared.Analysis.EntriesRemoved, cleared.Analysis.BytesRemoved));
        // Clearing empties the analysis folder but leaves the folder itself in place.
        Assert.Empty(Directory.GetFileSystemEntries(analysis));

        var project = NewFolder();
        var registers = AppState.ComputeRegistersRoot(project, null);
        Directory.CreateDirectory(registers);
        var lines = new List<string>();
        // Only the first folder has a registers folder, so one project counts as forgotten and the
        // other as having nothing stored. The callback gets one line per folder.
        var forgot = await EngineApi.Project.ForgetAsync([project, NewFolder()], lines.Add);
        Assert.Equal((1, 1), (forgot.Forgotten, forgot.NothingStored));
        Assert.False(Directory.Exists(registers));
        Assert.Equal(2, lines.Count);
    }

    [Fact]
    public async Task A_pipeline_sweep_opens_from_its_archive()
    {
        var folder = NewFolder();
        AppState.SelectProject(folder);
        // The archive has a single empty entry, registers/current.txt, which is enough to open as
        // a sweep.
        var zip = Path.Combine(folder, "registers.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("registers/current.txt");
        // The returned problem text is passed as the assertion message, so a failure shows why
        // opening failed.
        var (opened, problem) = await AppState.TryOpenExternalSweepAsync(zip);
        Assert.True(opened, problem);
        Assert.True(AppState.IsExternalSweep);
        Assert.True(File.Exists(Path.Combine(AppState.LastRegistersRoot!, "current.txt")));

        // A text file named .zip is reported as not opened, with a problem message, rather than
        // throwing.
        File.WriteAllText(Path.Combine(folder, "damaged.zip"), "not a zip");
        (opened, problem) = await AppState.TryOpenExternalSweepAsync(Path.Combine(folder, "damaged.zip"));
        Assert.False(opened);
        Assert.NotNull(problem);
    }
}
