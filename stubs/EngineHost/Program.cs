// A stand-in for the Pelleno engine host, which analyses Business Central projects and is not in
// this repository. It speaks the host's NDJSON protocol so the GUI's own code runs every path, and
// answers each op plainly from its arguments and the files they name: it analyses nothing, and it
// holds and takes no licence, so every gated op is refused.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelleno.CodeIntelligence.EngineProtocol;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Protocol = Pelleno.CodeIntelligence.EngineProtocol.EngineProtocol;

namespace Pelleno.CodeIntelligence.EngineHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args is [Protocol.HeadlessArg, .. var command])
        {
            Console.Error.WriteLine($"This engine host is a stand-in and runs no engine command: {string.Join(' ', command)}");
            return 1;
        }
        if (args is not [Protocol.EngineHostArg])
        {
            Console.Error.WriteLine($"Usage: {Protocol.EngineHostArg} | {Protocol.HeadlessArg} <command>");
            return 2;
        }
        new Host(Console.OpenStandardInput(), Console.OpenStandardOutput()).RunAsync().GetAwaiter().GetResult();
        return 0;
    }
}

/// <summary>One call's id and token, and the events it sends.</summary>
internal sealed record Call(int Id, CancellationToken Token, NdjsonWriter Writer)
{
    public Task Event(string channel, string? text, JsonElement? payload = null) =>
        Writer.WriteAsync(new HostMessage(Protocol.Kinds.Event, Id, channel, text, payload), EngineProtocolJsonContext.Default.HostMessage);
}

/// <summary>An op refused by the licence: the dialog text for the user, the log text for the log.</summary>
internal sealed class LicenceRefusal(string dialog, string log) : Exception(dialog)
{
    public string Log { get; } = log;
}

internal sealed class Host
{
    private static readonly EngineProtocolJsonContext Json = EngineProtocolJsonContext.Default;
    private const int MaxRecentProjects = 10;
    private const int RetentionDays = 30;
    private const int ChunkBytes = 64 * 1024;

    private readonly NdjsonReader _reader;
    private readonly NdjsonWriter _writer;
    private readonly Dictionary<string, Func<JsonElement?, Call, Task<JsonElement>>> _handlers = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _running = new();
    // Secrets live for the host's lifetime only; none is written to disk.
    private readonly ConcurrentDictionary<string, string> _credentials = new(StringComparer.Ordinal);
    private readonly Lock _settingsLock = new();
    private readonly string _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelleno Code Intelligence");
    private string _outputRoot;
    private string _tempRoot = Path.GetTempPath();

    public Host(Stream input, Stream output)
    {
        _reader = new NdjsonReader(input);
        _writer = new NdjsonWriter(output);
        _outputRoot = DefaultOutputRoot;
        foreach (var op in EngineOps.All.Where(o => o.Gate.Kind != EngineGateKind.None))
            _handlers[op.Name] = (_, _) => throw new LicenceRefusal(DenialDialog, DenialLog);
        Register();
    }

    private string DefaultOutputRoot => Path.Combine(_data, "projects");
    private string LicencePath => Path.Combine(_data, "licence.lic");
    private string AnalysisCache => Path.Combine(_data, "cache", "analysis");
    private string ArtifactCache => Path.Combine(_data, "artifacts");
    private string DenialDialog => "This feature needs a Pelleno Code Intelligence licence, and this computer has none.";
    private string DenialLog => $"Licence refused: no valid licence at {LicencePath}.";

    public async Task RunAsync()
    {
        var calls = new List<Task>();
        while (await _reader.ReadAsync(Json.GuiMessage) is { } message)
        {
            if (message.Kind == Protocol.Kinds.Cancel && _running.TryGetValue(message.Id, out var running))
                running.Cancel();
            else if (message.Kind == Protocol.Kinds.Call)
            {
                // Registered before the call runs, so a cancel that follows at once finds it.
                var cts = new CancellationTokenSource();
                _running[message.Id] = cts;
                calls.RemoveAll(t => t.IsCompleted);
                calls.Add(Task.Run(() => AnswerAsync(message, cts)));
            }
        }
        // The end of stdin ends the host once the calls already made have answered.
        await Task.WhenAll(calls);
    }

    private async Task AnswerAsync(GuiMessage message, CancellationTokenSource cts)
    {
        HostMessage reply;
        try
        {
            if (!_handlers.TryGetValue(message.Op ?? "", out var handler))
                throw new NotSupportedException($"The engine has no op '{message.Op}'.");
            reply = new HostMessage(Protocol.Kinds.Result, message.Id, Payload: await handler(message.Args, new Call(message.Id, cts.Token, _writer)));
        }
        catch (LicenceRefusal refusal)
        {
            reply = Error(message.Id, new HostError(Protocol.ErrorKinds.Licence, typeof(LicenceRefusal).FullName!, refusal.Message, refusal.Log));
        }
        catch (OperationCanceledException e) when (cts.IsCancellationRequested)
        {
            reply = Error(message.Id, new HostError(Protocol.ErrorKinds.Canceled, e.GetType().FullName!, e.Message));
        }
        catch (Exception e)
        {
            // The base types let the GUI map an exception it does not know to one it catches.
            var chain = new List<string>();
            for (var type = e.GetType().BaseType; type is not null && type != typeof(object); type = type.BaseType)
                chain.Add(type.FullName!);
            reply = Error(message.Id, new HostError(Protocol.ErrorKinds.Exception, e.GetType().FullName!, e.Message, TypeChain: [.. chain]));
        }
        _running.TryRemove(message.Id, out _);
        await _writer.WriteAsync(reply, Json.HostMessage);
    }

    private static HostMessage Error(int id, HostError error) => new(Protocol.Kinds.Error, id, Error: error);

    private void On<TArgs, TResult>(EngineOp<TArgs, TResult> op, Func<TArgs, Call, Task<TResult>> handler) =>
        _handlers[op.Name] = async (args, call) =>
            JsonSerializer.SerializeToElement(await handler(args is { } a ? a.Deserialize(op.ArgsInfo)! : default!, call), op.ResultInfo);

    private void On<TArgs, TResult>(EngineOp<TArgs, TResult> op, Func<TArgs, TResult> handler) =>
        On(op, (args, _) => Task.FromResult(handler(args)));

    private void Register()
    {
        On(EngineOps.Hello, a => new HelloResult(Protocol.Version,
            typeof(Host).Assembly.GetName().Version!.ToString(), a.Culture, a.UiCulture,
            HelloSample.Compute(CultureInfo.GetCultureInfo(a.Culture))));

        // The licence and sign-in ops: no key, setting, file or date makes the licence valid.
        On(EngineOps.LicenceCheck, _ => new LicenceView(false, LicenseValidationStatusView.Malformed, null, false, "",
            $"No valid licence at {LicencePath}.", DenialLog, DenialDialog, [], LicencePath, null));
        On(EngineOps.LicenceEnsure, _ => new LicenceEnsureView(false, DenialLog, DenialDialog));
        On(EngineOps.LicenceHasEntitlement, _ => false);
        On(EngineOps.LicenceValidate, _ => new PartnerValidationView(PartnerValidationStatusView.Refused,
            "This engine host is a stand-in and reaches no licence server."));
        On(EngineOps.EnrolRequestCode, _ => SignInRefused());
        On(EngineOps.EnrolComplete, _ => SignInRefused());
        On(EngineOps.DeviceRead, _ => new DeviceStateView(false, ""));
        On(EngineOps.DeviceClear, _ => false);

        On(EngineOps.UpdateCheck, CheckUpdate);
        On(EngineOps.UpdateNewInstallerPath, a => Path.Combine(a.Directory ?? _tempRoot, $"pelleno-update-{Guid.NewGuid():N}.exe"));
        On(EngineOps.UpdateDownload, DownloadAsync);
        On(EngineOps.UpdateDeleteLeftovers, a =>
        {
            var leftovers = Directory.GetFiles(a.Directory ?? _tempRoot, "pelleno-update-*.exe");
            foreach (var file in leftovers) File.Delete(file);
            return leftovers.Length;
        });

        On(EngineOps.SettingsLoad, a => LoadSettings(a.File));
        On(EngineOps.SettingsSave, a => { SaveSettings(a.Settings, a.File); return new EmptyResult(); });
        On(EngineOps.SettingsMaxRecentProjects, _ => MaxRecentProjects);
        On(EngineOps.SettingsRecordRecentProject, a => UpdateSettings(a.File, s => s with
        {
            RecentProjects = [.. s.RecentProjects.Prepend(a.ProjectRoot).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxRecentProjects)],
        }));
        On(EngineOps.SettingsRecordRecentArtifact, a => UpdateSettings(a.File, s =>
        {
            var mine = s.RecentArtifacts.Where(r => SamePath(r.ProjectRoot, a.ProjectRoot));
            var kept = mine.Prepend(new RecentArtifactView(a.ProjectRoot, a.ArtifactPath))
                .DistinctBy(r => r.Path, StringComparer.OrdinalIgnoreCase).Take(MaxRecentProjects);
            return s with { RecentArtifacts = [.. kept, .. s.RecentArtifacts.Where(r => !SamePath(r.ProjectRoot, a.ProjectRoot))] };
        }));
        On(EngineOps.SettingsRecentArtifactsFor, a =>
            LoadSettings(a.File).RecentArtifacts.Where(r => SamePath(r.ProjectRoot, a.ProjectRoot)).ToArray());

        On(EngineOps.StorageApply, a =>
        {
            var settings = LoadSettings(a.File);
            _outputRoot = settings.StorageRoot ?? DefaultOutputRoot;
            _tempRoot = settings.StorageTemp ?? Path.GetTempPath();
            return new EmptyResult();
        });
        On(EngineOps.StorageDescribeEffective, a => new StorageEffectiveView(
            string.IsNullOrWhiteSpace(a.Root) ? DefaultOutputRoot : a.Root.Trim(),
            string.IsNullOrWhiteSpace(a.Temp) ? Path.GetTempPath() : a.Temp.Trim()));

        On(EngineOps.CredentialsIsSupported, _ => true);
        On(EngineOps.CredentialsGet, a => new CredentialLookupView(_credentials.ContainsKey(a.Target)));
        On(EngineOps.CredentialsSet, a =>
        {
            // An empty secret is not stored.
            if (a.Secret.Length == 0) return false;
            _credentials[a.Target] = a.Secret;
            return true;
        });
        On(EngineOps.CredentialsDelete, a => _credentials.TryRemove(a.Target, out _));

        On(EngineOps.ParallelismDescribe, a => new ParallelismView(
            Count(a.AugmentHelpersSaved) ?? 0, a.AugmentHelpersSaved?.Trim() == "auto",
            Count(a.MaxHelpersSaved), Count(a.MaxParallelAppsSaved)));

        On(EngineOps.McpSetupTryResolveCliPath, _ => new McpCliPathView(Environment.ProcessPath ?? ""));
        On(EngineOps.McpSetupBuild, a => new McpClientConfigsView(
        [
            McpConfig("Claude Code", a.ProjectRoot, ".mcp.json", "mcpServers", a),
            McpConfig("VS Code / GitHub Copilot", Path.Combine(a.ProjectRoot, ".vscode"), "mcp.json", "servers", a),
        ]));
        On(EngineOps.McpSetupFolderFor, a => new McpFolderView(Path.IsPathFullyQualified(a.Path)
            ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.Path)) + Path.DirectorySeparatorChar : ""));
        On(EngineOps.McpSetupWithholding, _ => new WithholdingLinesView([""], false));

        On(EngineOps.PathsForProject, a => ForProject(a.ProjectIdentity ?? throw new ArgumentException("No project identity was given.")));
        On(EngineOps.PathsOutputRoot, _ => _outputRoot);

        On(EngineOps.ProjectIsAlProjectFolder, a => IsAlProjectFolder(a.Path));
        On(EngineOps.ProjectSelect, a =>
        {
            if (!Directory.Exists(a.ProjectRoot))
                throw new ArgumentException($"The project folder {a.ProjectRoot} does not exist.");
            var paths = ForProject(a.ProjectRoot);
            return new ProjectView(null, null!, paths.RegistersRoot, paths.SiteDir,
                File.Exists(Path.Combine(paths.RegistersRoot, "current.txt")), File.Exists(Path.Combine(paths.SiteDir, "index.html")), null, null);
        });
        On(EngineOps.ProjectReloadConfig, a => string.IsNullOrWhiteSpace(a.ProjectRoot)
            ? throw new ArgumentException("No project folder was given to reload.")
            : new ProjectConfigResultView(null, null!));
        On(EngineOps.ProjectClose, _ => new EmptyResult());
        On(EngineOps.ProjectOpenExternalSweep, OpenExternalSweep);
        On(EngineOps.ProjectBaselinePanel, a =>
        {
            // Without a pelleno.config.json the GUI sends no Bc (nothing pinned) and no ConfigDir to name.
            var where = a.ConfigDir is null ? "" : $" for {a.ConfigDir}";
            return a.Bc is not { } bc || bc.Version is null && bc.Base is null
                ? $"No BC baseline is pinned{where}."
                : $"BC baseline{where}: version {bc.Version ?? "(not set)"}, base {bc.Base ?? "(not set)"}.";
        });
        On(EngineOps.ProjectForget, ForgetAsync);
        On(EngineOps.ProjectStoredSetupSweeps, _ => new StoredSetupSweepsView([]));
        On(EngineOps.ArchiveUnpackSettingWarning, _ => new TextView(""));

        On(EngineOps.StalenessCheckOnOpen, _ => new StalenessReportView("", 0, "not-checked", [], [], "", [], "", [], "", [], [], []));
        On(EngineOps.PreprocessorList, _ => new PreprocessorListingView([], 0, null!));
        On(EngineOps.PreprocessorSet, _ => new EmptyResult());

        On(EngineOps.CachesDescribe, _ => new CachesView(
            CacheStatus(AnalysisCache, CacheText.AnalysisSummary), CacheStatus(ArtifactCache, CacheText.ArtifactsSummary),
            RetentionDays, RetentionDays));
        On(EngineOps.CachesClearAll, _ => new CachesClearView(Clear(AnalysisCache), Clear(ArtifactCache)));
    }

    private static EnrolmentResultView SignInRefused() => new(EnrolmentStatusView.Refused,
        "This engine host is a stand-in and has no sign-in service.", null, false, "Sign-in is not available here.");

    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // "auto", "off", blank or anything else that is not a number has no count.
    private static int? Count(string? saved) => int.TryParse(saved?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    private string SettingsPath(string? file) => string.IsNullOrEmpty(file) ? Path.Combine(_data, "settings.json") : file;

    private UserSettingsView LoadSettings(string? file)
    {
        var path = SettingsPath(file);
        var settings = File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), Json.UserSettingsView)! : new UserSettingsView();
        // Lists a file leaves out load empty, as a missing file does.
        return settings with
        {
            RecentProjects = settings.RecentProjects ?? [],
            RecentArtifacts = settings.RecentArtifacts ?? [],
            NuGetFeeds = settings.NuGetFeeds ?? [],
        };
    }

    private void SaveSettings(UserSettingsView settings, string? file)
    {
        var path = SettingsPath(file);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, Json.UserSettingsView));
    }

    private EmptyResult UpdateSettings(string? file, Func<UserSettingsView, UserSettingsView> change)
    {
        // Concurrent calls must not lose each other's change to the same file.
        lock (_settingsLock) SaveSettings(change(LoadSettings(file)), file);
        return new EmptyResult();
    }

    /// <summary>A project's stored folder: its name and the first 8 hex digits of its full path's SHA-256.</summary>
    private PathsView ForProject(string identity)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(identity));
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..8];
        var stored = Path.Combine(_outputRoot, $"{Path.GetFileName(full)}-{hash}");
        return new PathsView(Path.Combine(stored, "registers"), Path.Combine(stored, "site"));
    }

    private static AlFolderCheckView IsAlProjectFolder(string folder)
    {
        if (!Directory.Exists(folder))
            return new AlFolderCheckView(false, $"{folder} does not exist.");
        var isProject = File.Exists(Path.Combine(folder, "app.json"))
            || Directory.EnumerateFiles(folder, "*.code-workspace").Any()
            || Directory.EnumerateDirectories(folder).Any(d => File.Exists(Path.Combine(d, "app.json")));
        return isProject
            ? new AlFolderCheckView(true, "")
            : new AlFolderCheckView(false, $"{folder} holds no app.json or .code-workspace, and no subfolder holds an app.json.");
    }

    private OpenExternalSweepView OpenExternalSweep(OpenExternalSweepArgs a)
    {
        static OpenExternalSweepView Opened(string registers) => new(true, null, registers, null, null);
        var notFound = new OpenExternalSweepView(false, null, "", null, null);

        if (Directory.Exists(a.PathOrArchive))
            return File.Exists(Path.Combine(a.PathOrArchive, "current.txt")) ? Opened(a.PathOrArchive) : notFound;
        if (Path.GetFileName(a.PathOrArchive).Equals("current.txt", StringComparison.OrdinalIgnoreCase) && File.Exists(a.PathOrArchive))
            return Opened(Path.GetDirectoryName(Path.GetFullPath(a.PathOrArchive))!);
        if (!a.PathOrArchive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(a.PathOrArchive))
            return notFound;

        var target = Path.Combine(a.CacheRoot ?? ArtifactCache, Path.GetFileNameWithoutExtension(a.PathOrArchive));
        try
        {
            ZipFile.ExtractToDirectory(a.PathOrArchive, target, overwriteFiles: true);
        }
        catch (InvalidDataException e)
        {
            return new OpenExternalSweepView(false, e.Message, "", null, null);
        }
        var current = Directory.EnumerateFiles(target, "current.txt", SearchOption.AllDirectories).FirstOrDefault();
        return current is null ? notFound : Opened(Path.GetDirectoryName(current)!);
    }

    private async Task<ForgetResultView> ForgetAsync(ForgetArgs a, Call call)
    {
        int forgotten = 0, nothingStored = 0;
        var failures = new List<string>();
        foreach (var root in a.ProjectRoots)
        {
            var stored = Path.GetDirectoryName(ForProject(root).RegistersRoot)!;
            string line;
            try
            {
                if (Directory.Exists(stored))
                {
                    Directory.Delete(stored, recursive: true);
                    forgotten++;
                    line = $"Forgot {root}.";
                }
                else
                {
                    nothingStored++;
                    line = $"Nothing stored for {root}.";
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{root}: {e.Message}");
                line = $"Could not forget {root}: {e.Message}";
            }
            await call.Event(Protocol.Channels.Report, line);
        }
        return new ForgetResultView(forgotten, nothingStored, failures, 0);
    }

    private static CacheStatusView CacheStatus(string directory, Func<int, long, string> summary)
    {
        var entries = Directory.Exists(directory) ? Directory.GetFileSystemEntries(directory) : [];
        var bytes = entries.Sum(Bytes);
        return new CacheStatusView(entries.Length, bytes, directory, summary(entries.Length, bytes));
    }

    private static long Bytes(string entry) => File.Exists(entry)
        ? new FileInfo(entry).Length
        : new DirectoryInfo(entry).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    private static CacheClearView Clear(string directory)
    {
        int removed = 0;
        long bytes = 0;
        var failures = new List<string>();
        foreach (var entry in Directory.Exists(directory) ? Directory.GetFileSystemEntries(directory) : [])
        {
            try
            {
                var size = Bytes(entry);
                if (File.Exists(entry)) File.Delete(entry);
                else Directory.Delete(entry, recursive: true);
                removed++;
                bytes += size;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{entry}: {e.Message}");
            }
        }
        return new CacheClearView(removed, bytes, failures);
    }

    private static McpClientConfigView McpConfig(string client, string directory, string fileName, string rootKey, McpSetupBuildArgs a)
    {
        var args = new JsonArray("mcp", a.ProjectRoot);
        // The registers root is null unless an external sweep is open, and a null one is left out.
        if (a.RegistersRoot is not null) args.Add(a.RegistersRoot);
        var server = new JsonObject { ["command"] = Environment.ProcessPath, ["args"] = args };
        var json = new JsonObject { [rootKey] = new JsonObject { ["pelleno"] = server } }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        return new McpClientConfigView(client, fileName, directory, json, Path.Combine(directory, fileName));
    }

    /// <summary>The release feed is the JSON file named by PELLENO_UPDATE_FEED: an array of releases.</summary>
    private static UpdateCheckView CheckUpdate(UpdateCheckArgs a)
    {
        UpdateInfoView[]? feed;
        try
        {
            feed = JsonSerializer.Deserialize<UpdateInfoView[]>(File.ReadAllText(Environment.GetEnvironmentVariable("PELLENO_UPDATE_FEED") ?? ""));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            return new UpdateCheckView(UpdateCheckStatusView.CheckFailed, null);
        }
        var current = Version.Parse(a.CurrentVersion);
        var newest = (feed ?? []).Where(u => Version.TryParse(u.Version, out var v) && v > current)
            .MaxBy(u => Version.Parse(u.Version));
        return newest is null
            ? new UpdateCheckView(UpdateCheckStatusView.UpToDate, null)
            : new UpdateCheckView(UpdateCheckStatusView.UpdateAvailable, newest);
    }

    private static async Task<DownloadUpdateResultView> DownloadAsync(DownloadArgs a, Call call)
    {
        var source = Uri.TryCreate(a.Update.DownloadUrl, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : a.Update.DownloadUrl;
        try
        {
            await using (var input = File.OpenRead(source))
            await using (var output = File.Create(a.DestPath))
            {
                long? total = input.CanSeek ? input.Length : null;
                var buffer = new byte[ChunkBytes];
                int read;
                while ((read = await input.ReadAsync(buffer, call.Token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), call.Token);
                    var progress = new DownloadProgressView(output.Length, total);
                    await call.Event(UpdateChannels.Download, null, JsonSerializer.SerializeToElement(progress, Json.DownloadProgressView));
                }
            }
            await using (var written = File.OpenRead(a.DestPath))
            {
                if (Convert.ToHexString(await SHA256.HashDataAsync(written)).Equals(a.Update.Sha256, StringComparison.OrdinalIgnoreCase))
                    return new DownloadUpdateResultView(DownloadUpdateStatusView.Verified, null);
            }
            File.Delete(a.DestPath);
            return new DownloadUpdateResultView(DownloadUpdateStatusView.HashMismatch, null);
        }
        catch (OperationCanceledException) when (call.Token.IsCancellationRequested)
        {
            File.Delete(a.DestPath);
            return new DownloadUpdateResultView(DownloadUpdateStatusView.Cancelled, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new DownloadUpdateResultView(DownloadUpdateStatusView.DownloadFailed, e.Message);
        }
    }
}
