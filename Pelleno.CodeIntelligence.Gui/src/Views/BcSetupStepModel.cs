using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Pelleno.CodeIntelligence.EngineProtocol;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

internal sealed class BcSetupStepModel : IDisposable
{
    /// <summary>
    /// Returned by WriteAsync when the inputs no longer match the last successful preview.
    /// </summary>
    internal const string StalePreviewMessage = "Show the apps first: the version, country or export changed since the last preview.";

    private readonly string projectRoot;
    private readonly string[]? feedUrls;
    private bool _disposed;
    private bool _previewed;
    private string? _builtFrom;

    public BcSetupStepModel(string projectRoot, string[]? feedUrls = null)
    {
        this.projectRoot = projectRoot;
        this.feedUrls = feedUrls;
        Version = "";
        Country = "";
        ExtensionsPath = "";
        MicrosoftApps = "";
        ExportDate = "";
        FeedLines = [];
        Apps = [];
        Notes = [];
        SetupExportPath = "";
        InitNotes = [];
    }

    public string Version { get; set; }
    public string Country { get; set; }
    public string ExtensionsPath { get; set; }
    public string MicrosoftApps { get; set; }
    public string ExportDate { get; set; }
    public string? OutputPath { get; set; }

    public BcSetupErrorView? Error { get; private set; }
    public string? ErrorText => Error?.Message;

    // The code is the E-* prefix of the message (e.g. "E-NO-ARTIFACTS" from
    // "E-NO-ARTIFACTS: ..."); null when the failure carried no code. Kept on the model so the
    // view can branch on it rather than on brittle text.
    public string? ErrorCode
    {
        get
        {
            var message = Error?.Message;
            if (message is null)
            {
                return null;
            }

            var colon = message.IndexOf(':');
            // `colon > 2` requires at least one character after "E-"; for example "E-X: y" gives
            // "E-X", while a message without a colon gives null.
            return colon > 2 && message.StartsWith("E-", StringComparison.Ordinal)
                ? message[..colon]
                : null;
        }
    }

    public IReadOnlyList<string> FeedLines { get; private set; }
    public string? ExportLine { get; private set; }
    public IReadOnlyList<BcSetupAppRowView> Apps { get; private set; }
    public IReadOnlyList<string> Notes { get; private set; }
    public string? WrittenLine { get; private set; }
    public string? WrittenPath { get; private set; }
    public string? AgeAdvice { get; private set; }

    // True only when the apps on screen were built from the inputs now in the form; any edit to
    // those inputs resets the preview, so the write button stays disabled until it runs again.
    public bool CanWrite => _previewed && _builtFrom == InputKey();
    internal bool Previewed => _previewed;

    public async Task<bool> VerifyAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Verify clears every result, including preview and init output, since a new version or
        // country invalidates all of them.
        Reset();
        var view = await EngineHostClient.Shared.CallAsync<BcSetupFeedArgs, BcSetupVerifyView>(
            EngineOps.BcSetupVerify,
            new BcSetupFeedArgs(Trimmed(Version), Trimmed(Country), feedUrls),
            // No progress reporter: both BC-setup modes are fast, bounded probes whose engine
            // errors should surface directly.
            ct: ct);
        if (view.Error is { } error)
        {
            return Fail(error);
        }

        FeedLines = view.Lines;
        return true;
    }

    public async Task<bool> PreviewAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Error = null;
        _previewed = false;
        ExportLine = null;
        Apps = [];
        Notes = [];
        WrittenLine = null;
        WrittenPath = null;
        AgeAdvice = null;
        // The key is taken before the call, so an edit made while it runs leaves CanWrite false.
        string builtFrom = InputKey();
        var view = await EngineHostClient.Shared.CallAsync<BcSetupBuildArgs, BcSetupPreviewView>(
            EngineOps.BcSetupPreview,
            new BcSetupBuildArgs(Trimmed(Version), Trimmed(Country), feedUrls, Trimmed(ExtensionsPath), Trimmed(MicrosoftApps), Trimmed(ExportDate)),
            // See VerifyAsync for why no progress reporter is passed.
            ct: ct);
        // ExportLine is kept even on failure, so the export that was read can still be shown next
        // to the error.
        ExportLine = view.ExportLine;
        if (view.Error is { } error)
        {
            return Fail(error);
        }

        Apps = view.Apps;
        Notes = view.Notes;
        _previewed = true;
        // CanWrite compares this key with the current inputs on each read.
        _builtFrom = builtFrom;
        return true;
    }

    public async Task<bool> WriteAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Error = null;
        WrittenLine = null;
        WrittenPath = null;
        AgeAdvice = null;
        // The check happens after clearing results, so a stale attempt leaves no old written path
        // showing beside the error.
        if (!CanWrite)
            return Fail(new BcSetupErrorView(StalePreviewMessage, 0));
        var view = await EngineHostClient.Shared.CallAsync<BcSetupWriteArgs, BcSetupWriteView>(
            EngineOps.BcSetupWrite,
            new BcSetupWriteArgs(Trimmed(Version), Trimmed(Country), feedUrls, Trimmed(ExtensionsPath), Trimmed(MicrosoftApps), Trimmed(ExportDate), projectRoot, Trimmed(OutputPath)),
            // See VerifyAsync for why no progress reporter is passed.
            ct: ct);
        if (view.Error is { } error)
        {
            return Fail(error);
        }

        WrittenPath = view.Path;
        WrittenLine = view.SummaryLine;
        AgeAdvice = view.AgeAdvice;
        return true;
    }

    // Setup derived from an export: SetupExportPath names the export, and ReplaceExisting says
    // whether an existing setup file may be recomputed from scratch.
    public string SetupExportPath { get; set; }
    /// <summary>
    /// Passed to the engine unchanged; the model does not inspect it.
    /// </summary>
    public bool ReplaceExisting { get; set; }

    public string? InitSummaryLine { get; private set; }
    public IReadOnlyList<string> InitNotes { get; private set; }
    public string? InitWrittenPaths { get; private set; }

    public async Task<bool> InitFromExportAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Error = null;
        InitSummaryLine = null;
        InitNotes = [];
        InitWrittenPaths = null;
        var view = await EngineHostClient.Shared.CallAsync<BcSetupInitArgs, BcSetupInitView>(
            EngineOps.BcSetupInitFromExport,
            new BcSetupInitArgs(Trimmed(SetupExportPath), Trimmed(Version), Trimmed(Country), feedUrls, projectRoot, ReplaceExisting),
            ct: ct);
        if (view.Error is { } error)
        {
            return Fail(error);
        }

        InitSummaryLine = view.SummaryLine;
        InitNotes = view.NoteLines;
        InitWrittenPaths = $"Wrote {view.BcSetupPath}\nWrote {view.ConfigPath}";
        return true;
    }

    /// <summary>
    /// Only sets a flag, which later calls check and throw on; a call already in flight is not
    /// cancelled.
    /// </summary>
    public void Dispose() => _disposed = true;

    /// <summary>
    /// Blank becomes null so the engine receives "not given" instead of whitespace.
    /// </summary>
    private static string? Trimmed(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Everything the preview's answer depends on: the typed inputs, and when the export is a
    // file, the pick itself - path, size, and a content hash - so picking a different export of
    // the same size can't keep the write button enabled against the old preview. A folder export
    // contributes no content stamp.
    private string InputKey() => string.Join('\u001f',
        Version.Trim(), Country.Trim(), ExtensionsPath.Trim(), MicrosoftApps.Trim(), ExportDate.Trim(), ExportStamp());

    /// <summary>
    /// Hashes the whole file on every CanWrite read; an empty stamp covers a missing path, a
    /// folder, and an unreadable file alike.
    /// </summary>
    private string ExportStamp()
    {
        var path = ExtensionsPath.Trim();
        if (path.Length == 0 || !File.Exists(path))
        {
            return "";
        }

        try
        {
            // FileShare.ReadWrite lets the open succeed while another process still has the export
            // open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return $"{stream.Length}:{Convert.ToHexString(SHA256.HashData(stream))}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Under a concurrent writer the file may change or vanish between the Exists check and
            // the open.
            return "";
        }
    }

    private bool Fail(BcSetupErrorView error)
    {
        Error = error;
        return false;
    }

    private void Reset()
    {
        Error = null;
        FeedLines = [];
        ExportLine = null;
        Apps = [];
        Notes = [];
        _previewed = false;
        WrittenLine = null;
        WrittenPath = null;
        AgeAdvice = null;
        InitSummaryLine = null;
        InitNotes = [];
        InitWrittenPaths = null;
    }
}
