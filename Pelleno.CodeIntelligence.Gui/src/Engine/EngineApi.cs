namespace Pelleno.CodeIntelligence.Gui.Engine;

using System.Text.Json;
using System.Threading;
using Pelleno.CodeIntelligence.EngineProtocol;
using Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The GUI's API over the engine host boundary: one small
/// static class per engine surface, mirroring CodeIntelligence.Engine's camelCase
/// API. An API call opens over the shared <see cref="EngineHostClient"/>,
/// sends one request envelope, reports the engine's events and log lines, and
/// resolves the response as a typed view — or throws <see cref="EngineApiException"/>
/// (a service call unsupported by the hosted build throws
/// <see cref="NotSupportedException"/>). The host connects and
/// eagerly starts the service in the background, so a mid-call service exit
/// fails only the in-flight call; the next call reconnects, and an unreachable
/// host fails its call until then. Runs on background threads.
/// </summary>
internal static class EngineApi
{
    // The GUI always runs the single shared host; the service repoints its
    // engine root on every project switch. EngineConsole's
    // CLI path does not use this accessor — it owns a hosted host per run.
    private static EngineHostClient Host => EngineHostClient.Shared;

    private static void WriteLog(string level, string text)
    {
        // Unknown level strings fall through to Info rather than being dropped, so no log line is
        // lost for an unrecognized level.
        switch (level)
        {
            case HostLogLevels.Warn:
                AppLog.Warn(text);
                return;
            case HostLogLevels.Error:
                AppLog.Error(text);
                return;
            default:
                AppLog.Info(text);
                return;
        }
    }

    // Typed JSON contracts for the view types started directly from EngineApi.
    // Nested views and collection types stay on the op descriptors in EngineOps.
    private static readonly EngineProtocolJsonContext Json = EngineProtocolJsonContext.Default;

    // ---- Licensing ------------------------------------------------------------
    internal static class Licence
    {
        /// <summary>
        /// Cached after the first read for the process lifetime; a later change of licence file
        /// location is not picked up until restart.
        /// </summary>
        private static string? _licenseFilePath;

        /// <summary>
        /// Every call goes to the host; only LicenseFilePath caches a value derived from this
        /// check.
        /// </summary>
        public static LicenceView Check() =>
            Host.Call<EmptyArgs, LicenceView>(EngineOps.LicenceCheck, new EmptyArgs());

        /// <summary>The platform-specific licence file path — main-window footer.</summary>
        public static string LicenseFilePath => _licenseFilePath ??= Check().LicenseFilePath;

        /// <summary>The startup licence-response service,
        /// run off the UI thread by the caller: drain the activity tail on a ≤2s
        /// budget, ensure a valid licence file for startup, and persist a minted
        /// device secret. It never blocks, consumes a seat,
        /// or raises a prompt; a failed call degrades to <c>licenceCheck.Status ==
        /// invalid</c> via the caller's try/catch.</summary>
        public static LicenceEnsureView Ensure() =>
            Host.Call<EmptyArgs, LicenceEnsureView>(EngineOps.LicenceEnsure, new EmptyArgs());

        /// <summary>Whether the host-verified state grants an entitlement
        /// (the hosted gates).</summary>
        public static bool HasEntitlement(string entitlement) =>
            Host.Call<EntitlementArgs, bool>(
                EngineOps.LicenceHasEntitlement, new EntitlementArgs(entitlement));

        /// <summary>Low-level validation: the partner-API ping and
        /// activity tail through the proxy with the device secret. Never blocks, never
        /// consumes a seat; transport failure surfaces as
        /// <see cref="PartnerValidationStatusView.Offline"/> inside the result.
        /// <paramref name="ct"/> cancels a newer startup validation.</summary>
        public static Task<PartnerValidationView> ValidateAsync(
            int timeoutSeconds, CancellationToken ct = default) =>
            Host.CallAsync<ValidateArgs, PartnerValidationView>(
                EngineOps.LicenceValidate, new ValidateArgs(timeoutSeconds), null, ct);

        /// <summary>Code dispatch: contact-record upsert + the
        /// request-code ceremony (the trial flag stamps the 12 h retry window) —
        /// the <see cref="EnrolmentResultView"/> event log rendered in the enrolment
        /// window. Never consumes a seat.</summary>
        public static Task<EnrolmentResultView> RequestCodeAsync(
            string email, bool trial, CancellationToken ct = default) =>
            Host.CallAsync<EnrolRequestCodeArgs, EnrolmentResultView>(
                EngineOps.EnrolRequestCode, new EnrolRequestCodeArgs(email, trial), null, ct);

        /// <summary>Enrolment exchange, including conflict retry.</summary>
        public static Task<EnrolmentResultView> CompleteAsync(
            string email, string code, CancellationToken ct = default) =>
            Host.CallAsync<EnrolCompleteArgs, EnrolmentResultView>(
                EngineOps.EnrolComplete, new EnrolCompleteArgs(email, code), null, ct);

        /// <summary>Current device state for the settings pane.
        /// No device file → empty endpoint id and a false flag.</summary>
        public static DeviceStateView ReadDevice() =>
            Host.Call<EmptyArgs, DeviceStateView>(
                EngineOps.DeviceRead, new EmptyArgs());

        /// <summary>Deletes the device file, orphaning the seat
        /// — the settings-pane Clear action. False: no file.</summary>
        public static bool ClearDevice() =>
            Host.Call<EmptyArgs, bool>(
                EngineOps.DeviceClear, new EmptyArgs());
    }

    // ---- Updates --------------------------------------------------------------
    internal static class Updates
    {
        /// <summary>Releases-feed check: the newest release of the
        /// per-host <c>dev</c>/<c>main</c> train and whether it
        /// beats the running version. <see cref="UpdateCheckStatusView.CheckFailed"/>
        /// when the feed could not be read, for GUI-side message rendering.
        /// The host runs the release timeout.</summary>
        public static Task<UpdateCheckView> CheckAsync(Version currentVersion, int timeoutSeconds) =>
            Host.CallAsync<UpdateCheckArgs, UpdateCheckView>(
                EngineOps.UpdateCheck,
                new UpdateCheckArgs(EngineConstants.UpdateChannelGui, currentVersion.ToString(), timeoutSeconds));

        /// <summary>Staging directory for a new GUI installer —
        /// host-service side; the GUI uses it for orphan cleanup and version display.</summary>
        public static string NewInstallerPath(string directory) =>
            Host.Call<DirectoryArgs, string>(EngineOps.UpdateNewInstallerPath, new DirectoryArgs(directory));

        /// <summary>Streams a GUI installer download and verifies the feed's sha256 digest —
        /// the hash event is the first envelope's progress. The host runs the download timeout;
        /// <paramref name="ct"/> cancels it: <see cref="DownloadUpdateStatusView.Cancelled"/>,
        /// never a mid-cancel failure.</summary>
        public static async Task<DownloadUpdateResultView> DownloadAsync(
            UpdateInfoView update, string destPath,
            IProgress<DownloadProgressView>? progress = null, CancellationToken ct = default)
        {
            // A null sink means no download channel is routed at all; progress envelopes for this
            // call are then not parsed, so callers that pass no progress pay no deserialization
            // cost.
            IProgress<EngineEvent>? sink = progress is null
                ? null : new DownloadSink(progress);
            try
            {
                return await Host.CallAsync<DownloadArgs, DownloadUpdateResultView>(
                    EngineOps.UpdateDownload, new DownloadArgs(update, destPath), sink, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A caller-driven cancel resolves to a Cancelled result with no payload instead of
                // throwing, so the download UI can treat cancel as a normal outcome.
                return new DownloadUpdateResultView(DownloadUpdateStatusView.Cancelled, null);
            }
        }

        /// <summary>Deletes leftover staged installers in a directory — host-service side.</summary>
        public static Task<int> DeleteLeftoversAsync(string directory) =>
            Host.CallAsync<DirectoryArgs, int>(EngineOps.UpdateDeleteLeftovers, new DirectoryArgs(directory));

        /// <summary>Routes download progress envelopes addressed to this call.</summary>
        private sealed class DownloadSink(IProgress<DownloadProgressView> progress) : IProgress<EngineEvent>
        {
            public void Report(EngineEvent e)
            {
                // Events on other channels, and download events without a payload, are ignored, so
                // log or status envelopes arriving on the same call never reach the progress
                // callback.
                if (e.Channel != UpdateChannels.Download || e.Payload is not { } payload) return;
                // A payload that deserializes to null is dropped silently; a malformed payload
                // throws from Deserialize inside Report.
                if (JsonSerializer.Deserialize(payload, Json.DownloadProgressView) is { } p) progress.Report(p);
            }
        }
    }

    // ---- Settings and timestamps ----------------------------------------------
    internal static class Settings
    {
        /// <summary>
        /// Cached on first read and never refreshed, so the cap reported to the GUI stays at its
        /// first value until the process restarts.
        /// </summary>
        private static int? _maxRecentProjects;

        /// <summary>Extension-owned reads of the small user-global settings
        /// document: a parsed non-root object or defaults;
        /// unreadable/invalid → defaults; a JSON array/scalar → StoreException,
        /// never rewritten. Counts/paths/stamps only — never a license file
        /// body. <paramref name="settingsFile"/> targets an explicit file
        /// (tests); null → the default file.</summary>
        public static UserSettingsView Load(string? settingsFile = null) =>
            Host.Call<SettingsFileArgs, UserSettingsView>(
                EngineOps.SettingsLoad, new SettingsFileArgs(settingsFile));

        /// <summary>Persists the document modelled by <see cref="Load"/>.</summary>
        public static void Save(
            UserSettingsView settings, string? settingsFile = null) =>
            Host.Call<SettingsSaveArgs, EmptyResult>(
                EngineOps.SettingsSave, new SettingsSaveArgs(settings, settingsFile));

        /// <summary>The per-project recent-artifact list for one consuming
        /// project (most recent first), via the references-recent-artifacts
        /// policy.</summary>
        public static IReadOnlyList<RecentArtifactView> RecentArtifactsFor(
            string projectRoot, string? settingsFile = null) =>
            Host.Call<RecentArtifactsForArgs, RecentArtifactView[]>(
                EngineOps.SettingsRecentArtifactsFor,
                new RecentArtifactsForArgs(projectRoot, settingsFile));

        /// <summary>The user's recent-project list cap — the default until a
        /// future Settings UI lets users change it persistently; the
        /// engine owns the policy (MaxRecentProjects).</summary>
        public static int MaxRecentProjects =>
            _maxRecentProjects ??= Host.Call<EmptyArgs, int>(
                EngineOps.SettingsMaxRecentProjects, new EmptyArgs());

        /// <summary>Records a settings preference artifact path after a
        /// single-setting Apply, bounded by RecentArtifactLimit.</summary>
        public static void RecordRecentArtifact(
            string projectRoot, string artifactPath, string? settingsFile = null) =>
            Host.Call<RecordRecentArtifactArgs, EmptyResult>(
                EngineOps.SettingsRecordRecentArtifact,
                new RecordRecentArtifactArgs(projectRoot, artifactPath, settingsFile));

        /// <summary>Records a project switch (source-workspace open or
        /// compiled-candidates pick): prepends the path, bounded by
        /// MaxRecentProjects — the engine's RecordRecentProject primitive.</summary>
        public static void RecordRecentProject(
            string projectRoot, string? settingsFile = null) =>
            Host.Call<RecordRecentProjectArgs, EmptyResult>(
                EngineOps.SettingsRecordRecentProject,
                new RecordRecentProjectArgs(projectRoot, settingsFile));
    }

    // ---- Storage roots --------------------------------------------------------
    internal static class Storage
    {
        /// <summary>Computes and applies the effective output/temp → <see cref="Engine"/>
        /// mapping — which the service holds as its private state (the next
        /// ApplyToCurrentProcess starts from a clean slate) — so an apply
        /// throws StoreException on a renderer variable left unresolved after
        /// ColdStartVariables. <paramref name="settingsFile"/> targets an
        /// explicit settings file (tests); null → the default file.</summary>
        public static void Apply(string? settingsFile = null) =>
            Host.Call<SettingsFileArgs, EmptyResult>(
                EngineOps.StorageApply, new SettingsFileArgs(settingsFile));

        /// <summary>The read-only effective-storage summary, computed by the
        /// service from the service's private engine epoch and the engine's
        /// per-layer decisions. No environment or argument inputs remain.</summary>
        public static StorageEffectiveView DescribeEffective(
            string root, string temp,
            Dictionary<string, string>? variables,
            StorageLayerView? configLayer) =>
            Host.Call<StorageDescribeArgs, StorageEffectiveView>(
                EngineOps.StorageDescribeEffective,
                new StorageDescribeArgs(root, temp, variables, configLayer));
    }

    // ---- Credentials ----------------------------------------------------------
    internal static class Credentials
    {
        /// <summary>
        /// Cached once; if the first probe throws, nothing is cached and the next read asks the
        /// host again.
        /// </summary>
        private static bool? _isSupported;

        /// <summary>Whether the platform credential store is available.</summary>
        public static bool IsSupported =>
            _isSupported ??= Host.Call<EmptyArgs, bool>(EngineOps.CredentialsIsSupported, new EmptyArgs());

        /// <summary>Whether a secret is stored under <paramref name="target"/>.
        /// False on CredentialManagerException (store unavailable — surfaced
        /// by the import form) or empty target.</summary>
        public static bool Has(string target) =>
            Host.Call<CredentialTargetArgs, CredentialLookupView>(
                EngineOps.CredentialsGet, new CredentialTargetArgs(target)).Found;

        /// <summary>Stores a secret (UTF-8 bytes — tokens are ASCII today).
        /// False when unsupported, the secret empty, or the write fails.</summary>
        public static bool Set(string target, string secret) =>
            Host.Call<CredentialSetArgs, bool>(
                EngineOps.CredentialsSet, new CredentialSetArgs(target, secret));

        /// <summary>Deletes a stored credential. False when unsupported or absent.</summary>
        public static bool Delete(string target) =>
            Host.Call<CredentialTargetArgs, bool>(
                EngineOps.CredentialsDelete, new CredentialTargetArgs(target));
    }

    // ---- Parallelism settings -------------------------------------------------
    internal static class Parallelism
    {
        /// <summary>Validated parallelism slots + their effective outcomes,
        /// identical to the Python dashboard's grammar (its
        /// <c>load_runtime_settings</c> and its settings-errors message):
        /// every raw failure is collected, partial values are never written,
        /// and raw strings (or the file's own raw values) are echoed in the
        /// diagnostics. The settings-document read happens on the service
        /// host — counts and diagnostic text reach the GUI only as the view.</summary>
        public static ParallelismView Describe(
            string augmentHelpers, string maxHelpers, string maxParallelApps) =>
            Host.Call<ParallelismArgs, ParallelismView>(
                EngineOps.ParallelismDescribe,
                new ParallelismArgs(augmentHelpers, maxHelpers, maxParallelApps));
    }

    // ---- Project selection & warnings -----------------------------------------
    internal static class Project
    {
        /// <summary>Host-service equivalent of the dashboard's load/select action:
        /// returns the <see cref="ProjectView"/> — runtime
        /// settings, counts, the composition-root-resolved output roots
        /// (fingerprint-derived default or BC story selection), and the saved
        /// preprocessor symbols for the detected app. Throws
        /// <see cref="EngineApiException"/> on validation failure (UI stays put in a test).</summary>
        public static ProjectView Select(string projectRoot) =>
            Host.Call<ProjectSelectArgs, ProjectView>(
                EngineOps.ProjectSelect, new ProjectSelectArgs(projectRoot));


        /// <summary>Re-validates the consuming project's
        /// .code-intelligence.json through the engine config loader WITHOUT
        /// reselecting the project — the GUI's warnings/status refresh when
        /// the file changes on disk externally. Warnings: the
        /// comment bridge; Error: unexpected throw; a missing/blank path throws
        /// (nothing to reload).</summary>
        public static ProjectConfigResultView ReloadConfig(string projectRoot) =>
            Host.Call<ProjectReloadArgs, ProjectConfigResultView>(
                EngineOps.ProjectReloadConfig, new ProjectReloadArgs(projectRoot));

        /// <summary>Clears the engine's selected-project state.
        /// Host-service equivalent of closing the selection — the GUI's
        /// CloseButton.</summary>
        public static void Close()
        {
            // The replay entry for ProjectSelect is dropped before the close call, so a reconnect
            // after closing does not reselect the project that was just closed.
            Host.ForgetReplay(EngineOps.ProjectSelect);
            // Close is sent after the replay is forgotten; if this call throws, the replay entry
            // is already gone and stays gone.
            Host.Call<EmptyArgs, EmptyResult>(EngineOps.ProjectClose, new EmptyArgs());
        }

        /// <summary>The <c>SourceSyncService.UnpackSettingWarning</c> first-use notice text
        /// for a project path / single-package archive — empty when no notice applies.
        /// Reached only right after a successful folder compile,
        /// never for an archive.</summary>
        public static string UnpackSettingWarning(string pathOrArchive) =>
            Host.Call<PathArgs, TextView>(
                EngineOps.ArchiveUnpackSettingWarning, new PathArgs(pathOrArchive)).Text;

        /// <summary>The Setup Sweeps saved-state lines to append to a successful Forget
        /// result — one per selected project having a manifest at the conventional path.
        /// Never a rule's business; the count is never forced.
        /// <paramref name="projectRoots"/> is invariant across the forget (captured before
        /// dispatch) — compute once, not per line or on the UI thread per click.</summary>
        public static IReadOnlyList<string> StoredSetupSweeps(IReadOnlyList<string> projectRoots) =>
            Host.Call<ForgetArgs, StoredSetupSweepsView>(
                EngineOps.ProjectStoredSetupSweeps, new ForgetArgs(projectRoots)).Lines;

        /// <summary>
        /// Progress text on channel 'report' goes to onProgress when given; log channels go to the
        /// local log either way.
        /// </summary>
        public static Task<ForgetResultView> ForgetAsync(IReadOnlyList<string> projectRoots, Action<string>? onProgress) =>
            Host.CallAsync<ForgetArgs, ForgetResultView>(
                EngineOps.ProjectForget, new ForgetArgs(projectRoots), new CallSink(onProgress));

        /// <summary>Opens a synced archive or source directory as the current
        /// project in SOURCE-SWEEP MODE on the service host.
        /// Selection only — the user then
        /// runs Prepare Sweep Environment; the migration recourse is localized
        /// source + explicit selection. Throws EngineApiException when the
        /// file is bad, the target is not a codeunit source, or the
        /// destination is non-empty (a sweep extract is forced, so the service
        /// discards any stale content first). Never silent on the GUI surface.</summary>
        public static OpenExternalSweepView OpenExternalSweep(
            string pathOrArchive, string cacheRoot, string repoRoot) =>
            Host.Call<OpenExternalSweepArgs, OpenExternalSweepView>(
                EngineOps.ProjectOpenExternalSweep,
                new OpenExternalSweepArgs(pathOrArchive, cacheRoot, repoRoot));

        /// <summary>Background-thread wrapper: an external sync can run long on a
        /// large workspace, so a caller hops off the UI thread rather than using the sync form.</summary>
        public static Task<OpenExternalSweepView> OpenExternalSweepAsync(
            string pathOrArchive, string cacheRoot, string repoRoot, CancellationToken ct = default) =>
            Host.CallAsync<OpenExternalSweepArgs, OpenExternalSweepView>(
                EngineOps.ProjectOpenExternalSweep,
                new OpenExternalSweepArgs(pathOrArchive, cacheRoot, repoRoot), null, ct);

        /// <summary>The live baseline panel text: the
        /// engine's BaselineRules reader projected as lines
        /// — precedence paths and statuses, fingerprints, observed-for-mismatched,
        /// named partial shards, last app+bc+st success. Identical on Windows and
        /// macOS. A GUI may hold this text but must not persist it as product state.</summary>
        public static string BaselinePanel(string configDir, BcConfigView bc, DateTimeOffset? now) =>
            Host.Call<BaselinePanelArgs, string>(
                EngineOps.ProjectBaselinePanel, new BaselinePanelArgs(configDir, bc, now));

        /// <summary>The shared shape classification for the Package Cache
        /// folder pick: manifest at the root, .al file or codeunit
        /// folder one level down. Reason: warning text showing why a folder
        /// is rejected ("" on success and on transport errors).</summary>
        public static bool IsAlProjectFolder(string folder, out string reason)
        {
            // Only IsProject and Reason are taken from the view, and reason is always assigned
            // before returning.
            AlFolderCheckView r = Host.Call<PathArgs, AlFolderCheckView>(
                EngineOps.ProjectIsAlProjectFolder, new PathArgs(folder));
            reason = r.Reason;
            return r.IsProject;
        }
    }

    // ---- Storage paths -------------------------------------------------------
    internal static class Paths
    {
        /// <summary>The per-project storage roots:
        /// expands <c>{project_identity}</c> with
        /// <paramref name="projectIdentity"/> through the engine's token
        /// machinery and joins the RELATIVE manifest/cache paths below
        /// both resolved bases (the leaf-identity rule —
        /// input segments never carry a drive prefix), so nesting is
        /// impossible by construction; stored forms for display in every
        /// consuming client.</summary>
        public static PathsView ForProject(string projectIdentity) =>
            Host.Call<PathsArgs, PathsView>(
                EngineOps.PathsForProject, new PathsArgs(projectIdentity));

        /// <summary>The stored export-output-root form from the engine's
        /// user-global settings read on the service host (empty raw value when
        /// unset) — used by the redirect-mode guards to interpret the BC story
        /// value and the parent-child preflight, never
        /// exposed as settings state on the client surface.</summary>
        public static string OutputRoot() =>
            Host.Call<EmptyArgs, string>(EngineOps.PathsOutputRoot, new EmptyArgs());

    }

    // ---- Tools: diagnostics / staleness / preprocessor /
    //      extract / tasks.                                                  ----
    // This engine owns the diagnostics report generation/coordination;
    // the service owns its generation and readback
    // paths (the GUI never resolves them from storage knowledge). Diagnostics
    // and tasks runs end with the report readback from channel 'report'
    // reported before this response.
    internal static class Tools
    {
        /// <summary>Asynchronous service call; callers that block the UI
        /// thread hop off it, exactly like the Generate click. Channel
        /// reads: 'report' (the report to display — the engine's display
        /// rendering via SanitizeReportLine) and 'logs' (Info lines, local
        /// log only; cleared at run start).</summary>
        public static Task<DiagnosticsReportView> RunDiagnosticsAsync(string repoRoot) =>
            Host.CallAsync<DiagnosticsRunArgs, DiagnosticsReportView>(
                EngineOps.DiagnosticsRun, new DiagnosticsRunArgs(repoRoot),
                new CallSink(static line => AppLog.Info(line)));

        /// <summary>The engine's staleness mode: 'loading' Info line immediately, the linked
        /// CodeUnit SourceHash comparison, then a text report, plus the
        /// 'fresh' Info line on a fully current registry (the status
        /// indicator's second input). Report text arrives only as a
        /// channel 'report' event before the response.</summary>
        public static Task<StalenessReportView> CheckStalenessAsync(string registersRoot, string projectRoot) =>
            Host.CallAsync<StalenessCheckArgs, StalenessReportView>(
                EngineOps.StalenessCheck, new StalenessCheckArgs(registersRoot, projectRoot),
                new CallSink(static line => AppLog.Info(line)));

        /// <summary>Handoff form-open contract:
        /// one cheap hash pass recomputing live CodeUnit SourceHash values,
        /// with no result-cache read/write. Fails closed: a null return is
        /// treated as ambiguous by callers.</summary>
        public static Task<StalenessReportView> CheckStalenessOnOpenAsync(string registersRoot, string projectRoot) =>
            Host.CallAsync<StalenessCheckArgs, StalenessReportView>(
                EngineOps.StalenessCheckOnOpen, new StalenessCheckArgs(registersRoot, projectRoot));

        /// <summary>The engine's per-app preprocessor symbol listing
        /// (ConfigCache.preprocessor_symbols_for); channel 'logs' carries
        /// the file parse Error lines, so a GUI can log a thrown error
        /// without poking the service host. Throws EngineApiException when
        /// app identity is unresolvable.</summary>
        public static PreprocessorListingView ListPreprocessorSymbols(string registersRoot, string projectRoot) =>
            Host.Call<PreprocessorListArgs, PreprocessorListingView>(
                EngineOps.PreprocessorList, new PreprocessorListArgs(registersRoot, projectRoot));

        /// <summary>The engine's validating PUT (ConfigCache.set_setting):
        /// persists the per-app entry in .code-intelligence.local.json or
        /// removes it when empty; WritePermissionException/ArgumentException
        /// propagate as EngineApiException so the until-Save contract and the
        /// "config update failed" Warning line are uniform across consumers.
        /// The caller passes the SORTED normalized set (Rules.NormalizeSymbols).
        /// appId/appName may be empty (both from the stale index —
        /// the engine keeps the file's existing identity in that case).</summary>
        public static void SetPreprocessorSymbols(
            string projectRoot, string appId, string appName, IReadOnlyList<string> symbols) =>
            Host.Call<PreprocessorSetArgs, EmptyResult>(
                EngineOps.PreprocessorSet, new PreprocessorSetArgs(projectRoot, appId, appName, symbols));

        /// <summary>The engine's source extraction mode (Invoke-SourceExtract
        /// ported to the device service): unpacks every .app in the directory under
        /// outputRoot/AppName, Info/Warning channel lines for progress
        /// and warnings, the schema-2 summary as the result view (the
        /// readback belongs to the service host and arrives over the
        /// response).
        /// Throws EngineApiException on SourceExtractException
        /// (no .app files, unreadable package, format-unavailable).
        /// <paramref name="outputRoot"/> is the caller's own resolved source-extract
        /// root — itself confined under the per-project output root.</summary>
        public static Task<ExtractionSummaryView> ExtractAsync(
            string alPackagesDir, string outputRoot, bool force) =>
            Host.CallAsync<ExtractArgs, ExtractionSummaryView>(
                EngineOps.ExtractRun, new ExtractArgs(alPackagesDir, outputRoot, force));

        /// <summary>The engine's task packet generation mode: the
        /// task bundle files under taskPackages/, Info lines on channel
        /// 'logs' (the log/display split), and the packet result as the
        /// view (the readback belongs to the service host and arrives
        /// over the response). The purpose check and project resolution
        /// happen in the engine BEFORE anything is deleted.
        /// Throws EngineApiException on ConfigCommError/ConfigError (unknown
        /// purpose, unresolvable project). Categories/fields are the ENGINE's
        /// display rendering of the result members.</summary>
        public static Task<AnalysisBatchResultView> PlanTasksAsync(
            string registersRoot, string purpose, string topic, string app, int? limit) =>
            Host.CallAsync<TasksPlanArgs, AnalysisBatchResultView>(EngineOps.TasksPlan, new TasksPlanArgs(registersRoot, purpose, topic, app, limit));

        /// <summary>The engine's export match mode: scan the
        /// indexed registry against config.export's own forms/reports, write
        /// TaskPackages/next-export-match.json (same engine lock as
        /// every task-state writer — the call hops the UI thread), and
        /// return the counts plus the engine's gap report lines. Service
        /// exceptions (ConfigError without config.export) surface as
        /// EngineApiException; the gap lines travel through the engine's
        /// display rendering.</summary>
        public static Task<ExportMatchView> ExportMatchAsync(string registersRoot, string projectRoot) =>
            Host.CallAsync<ExportMatchArgs, ExportMatchView>(EngineOps.ExportMatchRun, new ExportMatchArgs(registersRoot, projectRoot));

        /// <summary>The Setup Field Use service response body: the engine builds
        /// the Source::Table::Field response body — one record per indexed field
        /// that the selected project explicitly sets (its own files only; the
        /// base app is analysed but never edited) with the assessed value read from
        /// each explicit entry immediately above/below the named field-set line,
        /// plus the batch FileSetCoverage table. The hosted API proxies it as one
        /// authenticated call through the setup-session reservation.</summary>
        public static Task<SetupFieldUseView> SetupFieldUseAsync(string registersRoot, string projectRoot, string table) =>
            Host.CallAsync<SetupFieldUseArgs, SetupFieldUseView>(EngineOps.SetupFieldUse, new SetupFieldUseArgs(registersRoot, projectRoot, table));

        /// <summary>The engine's read-only analysis status mode: registry
        /// presence and framing-aware parse health end to end.</summary>
        public static Task<AnalysisStatusView> AnalysisStatusAsync(string registersRoot) =>
            Host.CallAsync<AnalysisStatusArgs, AnalysisStatusView>(EngineOps.AnalysisStatus, new AnalysisStatusArgs(registersRoot));
    }

    // ---- Setup Sweeps service response body ------------------------------------
    // The host service runs the complete sweep automation through
    // the engine runtime's scoped GUI sweep boundary.
    // Prepare sweep environment yields a sweep.json plan; Run performs
    // snapshot → backup+lock → iteration loop → finalization in the service.
    internal static class Sweep
    {
        /// <summary>Prepare sweep environment: paired-only engine
        /// preparation on the service host — loud refusals, drift resets,
        /// preservation, manifest creation — returning the validated plan.
        /// <paramref name="extractedSourceDir"/> overrides
        /// appPackageCachePath for source-workspace default sweeps (the packages live
        /// at the source app root, not under the packages folder);
        /// empty keeps the app-package-cache replacement authority.</summary>
        public static Task<SweepPlanView> PrepareAsync(string projectRoot, string extractedSourceDir) =>
            Host.CallAsync<SweepPrepareArgs, SweepPlanView>(EngineOps.SweepPrepare, new SweepPrepareArgs(projectRoot, extractedSourceDir));

        /// <summary>Run sweep: execute one validated prepared plan
        /// through the engine's scoped GUI boundary.
        /// The engine owns iteration mechanics, gates, backup/commit/restore, and
        /// controller probes/audit. The scoped boundary supplies the GUI
        /// identity; no ambient authority flag exists. Progress envelopes route
        /// to <paramref name="onReport"/> (UI), <paramref name="onStatus"/> (UI),
        /// <paramref name="onProgress"/> (the i-of-n tuple — the GUI renders
        /// byte-identically to the former per-step int callback), the flag
        /// set, and adoption events; engine diagnostics reach the local log writer
        /// only. <paramref name="ct"/> maps to host cancellation: the host sends an
        /// async.cancel envelope and the engine's finally-bound cleanup restores
        /// the backup.</summary>
        public static Task<SweepRunResultView> RunAsync(
            string planId, Action<string> onReport, Action<string> onStatus,
            Action<SweepProgressView> onProgress,
            Action<SweepFlagsView> onFlags,
            Action<SweepAdoptView> onAdopt,
            CancellationToken ct)
        {
            // The sink is created per call, so callbacks from one run never receive envelopes from
            // another concurrent run.
            return Host.CallAsync<SweepRunArgs, SweepRunResultView>(
                EngineOps.SweepRun, new SweepRunArgs(planId), new SweepSink(onReport, onStatus, onProgress, onFlags, onAdopt), ct);
        }

        /// <summary>Routes run envelopes addressed to this call: human-readable
        /// diagnostics go to the local log writer; 'report'/'status' strings, typed
        /// sweep.progress tuples, and sweep.flags/adopt events go to their callbacks.
        /// Non-callback event channels stay local.</summary>
        private sealed class SweepSink : IProgress<EngineEvent>
        {
            private readonly Action<string> onReport;
            private readonly Action<string> onStatus;
            private readonly Action<SweepProgressView> onProgress;
            private readonly Action<SweepFlagsView> onFlags;
            private readonly Action<SweepAdoptView> onAdopt;

            public SweepSink(
                Action<string> onReport, Action<string> onStatus, Action<SweepProgressView> onProgress,
                Action<SweepFlagsView> onFlags, Action<SweepAdoptView> onAdopt)
            {
                this.onReport = onReport;
                this.onStatus = onStatus;
                this.onProgress = onProgress;
                this.onFlags = onFlags;
                this.onAdopt = onAdopt;
            }

            public void Report(EngineEvent e)
            {
                // Log channels are matched first, so a log envelope is never routed to the report
                // or status callbacks even if it carries text.
                if (EngineProtocol.Channels.IsLog(e.Channel, out string logLevel))
                {
                    // A log envelope without text is dropped rather than written as an empty line.
                    if (e.Text is { } logText) WriteLog(logLevel, logText);
                }
                else if (e.Channel == EngineProtocol.Channels.Report)
                {
                    if (e.Text is { } report) onReport(report);
                }
                else if (e.Channel == EngineProtocol.Channels.Status)
                {
                    if (e.Text is { } status) onStatus(status);
                }
                else if (e.Payload is { } payload)
                {
                    // Only the three sweep channels are parsed; any other payload-bearing channel
                    // is ignored, and a payload deserializing to null is skipped rather than
                    // passed on.
                    if (e.Channel == SweepChannels.Progress && JsonSerializer.Deserialize(payload, Json.SweepProgressView) is { } p) onProgress(p);
                    else if (e.Channel == SweepChannels.Flags && JsonSerializer.Deserialize(payload, Json.SweepFlagsView) is { } f) onFlags(f);
                    else if (e.Channel == SweepChannels.Adopt && JsonSerializer.Deserialize(payload, Json.SweepAdoptView) is { } a) onAdopt(a);
                }
            }
        }

    }

    // ---- Clear cache ----------------------------------------------------------
    internal static class Caches
    {
        /// <summary>Read-only cache inventory for the confirmation dialog — engine-owned selectors
        /// composed in the host service with the GUI source folders — pure
        /// filesystem read, hopped off the UI thread like the Forget plan
        /// enumeration.</summary>
        public static Task<CachesView> DescribeAsync() =>
            Host.CallAsync<EmptyArgs, CachesView>(EngineOps.CachesDescribe, new EmptyArgs());

        /// <summary>Deletes the engine-owned cache selectors and the
        /// GUI-owned source folders — the engine EqualityConfig selector strictly first. Never throws for
        /// a locked file: busy distinct configs are counted in the result.</summary>
        public static Task<CachesClearView> ClearAllAsync() =>
            Host.CallAsync<EmptyArgs, CachesClearView>(EngineOps.CachesClearAll, new EmptyArgs());
    }

    /// <summary>Routes a call's text envelopes: log entries (model/report/
    /// reanalyze summaries, source-extract start/summary/done) go to the
    /// local log writer and 'report' lines go to the optional callback;
    /// other channels are dropped.</summary>
    private sealed class CallSink(Action<string>? onReport = null) : IProgress<EngineEvent>
    {
        public void Report(EngineEvent e)
        {
            // Envelopes without text are dropped up front, so payload-only events on any channel
            // never reach the log or the callback.
            if (e.Text is not { } text) return;
            // Log levels other than warn and error are written at Info level by WriteLog.
            if (EngineProtocol.Channels.IsLog(e.Channel, out string level)) WriteLog(level, text);
            else if (e.Channel == EngineProtocol.Channels.Report) onReport?.Invoke(text);
        }
    }

    // ---- MCP setup ------------------------------------------------------------
    internal static class McpSetup
    {
        /// <summary>The paste materials: one entry per client (all clients carry the stable cache
        /// registers path), every string field already
        /// JSON-escaped by the engine — the GUI never interpolates raw
        /// values. Glama-verified entries: the GUI surfaces the
        /// Glama profile linked to the official MCP registry.</summary>
        public static IReadOnlyList<McpClientConfigView> Build(string projectRoot, string registersRoot) =>
            Host.Call<McpSetupBuildArgs, McpClientConfigsView>(
                EngineOps.McpSetupBuild, new McpSetupBuildArgs(projectRoot, registersRoot)).Configs;

        /// <summary>The absolute Engine executable path, or empty when unresolvable.</summary>
        public static string TryResolveCliPath() =>
            Host.Call<EmptyArgs, McpCliPathView>(
                EngineOps.McpSetupTryResolveCliPath, new EmptyArgs()).Path;

        /// <summary>The machine-resolved cursor-agent shim file's
        /// folder WITH a trailing separator, byte-identical to
        /// .NET's Path.GetDirectoryName(...) + Path.DirectorySeparatorChar on
        /// every platform: Windows '\' via Path normalisation
        /// (the absolute resolution returns Windows-native separators —
        /// and get-mcp-config.ps1 start-opencode.ps1 emits '\' too), POSIX
        /// '/'. Empty for non-absolute/empty input (resolution
        /// errors are the caller's concern); surfaced by the messages
        /// beside the agent-profile prerequisite notice.</summary>
        public static string FolderFor(string path) =>
            Host.Call<McpFolderArgs, McpFolderView>(
                EngineOps.McpSetupFolderFor, new McpFolderArgs(path)).Path;

        /// <summary>Reference-index source-safe-first-sweep withholding lines.
        /// Returns one blank line when the field-use matrix is absent
        /// (the detection's negative branch shows no withholding paragraph); the header sits
        /// under its leading blank, then one Warning line per field that never explicitly
        /// assigns it (the engine's missing-field reason text verbatim), placed fields first
        /// (placed_p / placed_t adjacent in the meta files), both idempotent per eligibility
        /// configuration (separate requirement ledger files). Withholding signals, never
        /// errors.</summary>
        public static Task<WithholdingLinesView> WithholdingAsync(string registersRoot, string projectRoot) =>
            Host.CallAsync<McpWithholdingArgs, WithholdingLinesView>(EngineOps.McpSetupWithholding, new McpWithholdingArgs(registersRoot, projectRoot));
    }
}
