/*
 * Declares the host–engine operation catalogue as static readonly descriptors. Each descriptor
 * binds a wire name to a CLR argument type, a result type, JSON metadata for both, and a gate. All
 * descriptors take their metadata from one shared JSON context instance, and the final list then
 * collects them in declaration order so callers can enumerate the whole set. Gates come in three
 * kinds here: none, licensed, or a named entitlement. Two descriptors also opt into replay after
 * an engine restart. Field order matters: the context comes first, the descriptors next, and the
 * list last.
 */
using Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.EngineProtocol;

/// <summary>
/// Canonical table of engine operations — names, typed argument / result schemas and entitlement gates (host ↔ engine
/// contract). One op per host capability: hosts catalog-drive their surfaces from a stock client over this set, so
/// the shared client round-trips (and <c>conformance</c> fixtures) cover every operation. Only the portable
/// doctrine-families and the deterministic runner charges are gated; host UI tooling — CLAUDE.md work,
/// <c>explain diagram</c> and the actions playground — stays a host concern and is not an operation.
/// </summary>
/// <remarks>
/// A new capability's "op added" step is one descriptor here: <c>conformance check EngineOp-schemas</c> a JsonElement
/// per wire schema must decode, <c>EngineOpsTests.catalogue_is_stable</c> pins the names, and — if it is exposed as a
/// method — a <c>conformance host drift</c> row. A host action whose drift row names no op is pure UI and must not
/// grow one.
/// </remarks>
public static class EngineOps
{
    /// <summary>
    /// Static field initializers run in textual order, so this field must stay above every
    /// descriptor. If it moved below them, each descriptor would read a null context while the type
    /// initializer runs, and it would throw.
    /// </summary>
    private static readonly EngineProtocolJsonContext Json = EngineProtocolJsonContext.Default;

    /// <summary>
    /// A descriptor's two generic parameters name the argument and result types. The two metadata
    /// arguments after the name must describe those same types, so the wire name, the schema and
    /// the typed call stay in step.
    /// </summary>
    public static readonly EngineOp<HelloArgs, HelloResult> Hello = new(
        "hello", Json.HelloArgs, Json.HelloResult, EngineGate.None);
    /// <summary>
    /// The licence, enrolment and device descriptors all use EngineGate.None. None of them depends
    /// on a licence that they themselves check, ensure, validate or set up.
    /// </summary>
    public static readonly EngineOp<EmptyArgs, LicenceView> LicenceCheck = new(
        "licence.check", Json.EmptyArgs, Json.LicenceView, EngineGate.None);
    public static readonly EngineOp<EmptyArgs, LicenceEnsureView> LicenceEnsure = new(
        "licence.ensure", Json.EmptyArgs, Json.LicenceEnsureView, EngineGate.None);
    /// <summary>
    /// Primitive results such as this bool reuse the context's Boolean, Int32 and String metadata
    /// instead of a dedicated view type. On the wire they appear as bare JSON values rather than
    /// objects.
    /// </summary>
    public static readonly EngineOp<EntitlementArgs, bool> LicenceHasEntitlement = new(
        "licence.hasEntitlement", Json.EntitlementArgs, Json.Boolean, EngineGate.None);
    public static readonly EngineOp<ValidateArgs, PartnerValidationView> LicenceValidate = new(
        "licence.validate", Json.ValidateArgs, Json.PartnerValidationView, EngineGate.None);
    /// <summary>
    /// Requesting a code and completing enrolment are separate ops with their own argument types.
    /// Both return EnrolmentResultView, so a host decodes the outcome of either step the same way.
    /// </summary>
    public static readonly EngineOp<EnrolRequestCodeArgs, EnrolmentResultView> EnrolRequestCode = new(
        "enrol.requestCode", Json.EnrolRequestCodeArgs, Json.EnrolmentResultView, EngineGate.None);
    public static readonly EngineOp<EnrolCompleteArgs, EnrolmentResultView> EnrolComplete = new(
        "enrol.complete", Json.EnrolCompleteArgs, Json.EnrolmentResultView, EngineGate.None);
    /// <summary>
    /// Ops with no inputs still declare EmptyArgs and its metadata, so every op has an argument
    /// schema, even one that carries nothing.
    /// </summary>
    public static readonly EngineOp<EmptyArgs, DeviceStateView> DeviceRead = new(
        "device.read", Json.EmptyArgs, Json.DeviceStateView, EngineGate.None);
    public static readonly EngineOp<EmptyArgs, bool> DeviceClear = new(
        "device.clear", Json.EmptyArgs, Json.Boolean, EngineGate.None);
    public static readonly EngineOp<UpdateCheckArgs, UpdateCheckView> UpdateCheck = new(
        "update.check", Json.UpdateCheckArgs, Json.UpdateCheckView, EngineGate.None);
    /// <summary>
    /// UpdateNewInstallerPath and UpdateDeleteLeftovers take the same DirectoryArgs. The first
    /// returns a bare string and the second an Int32, so changing DirectoryArgs changes both wire
    /// schemas.
    /// </summary>
    public static readonly EngineOp<DirectoryArgs, string> UpdateNewInstallerPath = new(
        "update.newInstallerPath", Json.DirectoryArgs, Json.String, EngineGate.None);
    public static readonly EngineOp<DownloadArgs, DownloadUpdateResultView> UpdateDownload = new(
        "update.download", Json.DownloadArgs, Json.DownloadUpdateResultView, EngineGate.None);
    public static readonly EngineOp<DirectoryArgs, int> UpdateDeleteLeftovers = new(
        "update.deleteLeftovers", Json.DirectoryArgs, Json.Int32, EngineGate.None);
    /// <summary>
    /// SettingsLoad and StorageApply both take SettingsFileArgs. An edit to that type alters the
    /// argument schema of both ops at once.
    /// </summary>
    public static readonly EngineOp<SettingsFileArgs, UserSettingsView> SettingsLoad = new(
        "settings.load", Json.SettingsFileArgs, Json.UserSettingsView, EngineGate.None);
    /// <summary>
    /// SettingsSave and the two record ops answer with EmptyResult rather than no result. Every op
    /// in the table therefore has a result type with metadata to decode.
    /// </summary>
    public static readonly EngineOp<SettingsSaveArgs, EmptyResult> SettingsSave = new(
        "settings.save", Json.SettingsSaveArgs, Json.EmptyResult, EngineGate.None);
    /// <summary>
    /// The result metadata is for an array of views, so the wire result is a JSON array, not an
    /// object wrapping one.
    /// </summary>
    public static readonly EngineOp<RecentArtifactsForArgs, RecentArtifactView[]> SettingsRecentArtifactsFor = new(
        "settings.recentArtifactsFor", Json.RecentArtifactsForArgs, Json.RecentArtifactViewArray, EngineGate.None);
    public static readonly EngineOp<RecordRecentArtifactArgs, EmptyResult> SettingsRecordRecentArtifact = new(
        "settings.recordRecentArtifact", Json.RecordRecentArtifactArgs, Json.EmptyResult, EngineGate.None);
    public static readonly EngineOp<RecordRecentProjectArgs, EmptyResult> SettingsRecordRecentProject = new(
        "settings.recordRecentProject", Json.RecordRecentProjectArgs, Json.EmptyResult, EngineGate.None);
    public static readonly EngineOp<EmptyArgs, int> SettingsMaxRecentProjects = new(
        "settings.maxRecentProjects", Json.EmptyArgs, Json.Int32, EngineGate.None);
    /// <summary>
    /// StorageApply and ProjectSelect are the only descriptors here that pass ReplayOnRestart:
    /// true. Every other descriptor omits the argument.
    /// </summary>
    public static readonly EngineOp<SettingsFileArgs, EmptyResult> StorageApply = new(
        "storage.apply", Json.SettingsFileArgs, Json.EmptyResult, EngineGate.None, ReplayOnRestart: true);
    public static readonly EngineOp<StorageDescribeArgs, StorageEffectiveView> StorageDescribeEffective = new(
        "storage.describeEffective", Json.StorageDescribeArgs, Json.StorageEffectiveView, EngineGate.None);
    /// <summary>
    /// The four credentials ops are ungated. get and delete share CredentialTargetArgs, while set
    /// has its own argument type and answers with a bool.
    /// </summary>
    public static readonly EngineOp<EmptyArgs, bool> CredentialsIsSupported = new(
        "credentials.isSupported", Json.EmptyArgs, Json.Boolean, EngineGate.None);
    public static readonly EngineOp<CredentialTargetArgs, CredentialLookupView> CredentialsGet = new(
        "credentials.get", Json.CredentialTargetArgs, Json.CredentialLookupView, EngineGate.None);
    public static readonly EngineOp<CredentialSetArgs, bool> CredentialsSet = new(
        "credentials.set", Json.CredentialSetArgs, Json.Boolean, EngineGate.None);
    public static readonly EngineOp<CredentialTargetArgs, bool> CredentialsDelete = new(
        "credentials.delete", Json.CredentialTargetArgs, Json.Boolean, EngineGate.None);
    public static readonly EngineOp<ParallelismArgs, ParallelismView> ParallelismDescribe = new(
        "parallelism.describe", Json.ParallelismArgs, Json.ParallelismView, EngineGate.None);
    /// <summary>
    /// The mcp.setup names use three dotted segments where most others use two. Names are plain
    /// strings, and nothing in this table enforces a segment count.
    /// </summary>
    public static readonly EngineOp<McpSetupBuildArgs, McpClientConfigsView> McpSetupBuild = new(
        "mcp.setup.build", Json.McpSetupBuildArgs, Json.McpClientConfigsView, EngineGate.None);
    public static readonly EngineOp<EmptyArgs, McpCliPathView> McpSetupTryResolveCliPath = new(
        "mcp.setup.tryResolveCliPath", Json.EmptyArgs, Json.McpCliPathView, EngineGate.None);
    public static readonly EngineOp<McpFolderArgs, McpFolderView> McpSetupFolderFor = new(
        "mcp.setup.folderFor", Json.McpFolderArgs, Json.McpFolderView, EngineGate.None);
    public static readonly EngineOp<McpWithholdingArgs, WithholdingLinesView> McpSetupWithholding = new(
        "mcp.setup.withholding", Json.McpWithholdingArgs, Json.WithholdingLinesView, EngineGate.None);
    /// <summary>
    /// Opens (selects) a project. Carries a deliberate side effect: the engine sets its selected project — state the
    /// owner must observe in a separate process via <c>currentProject</c>, which the cold-per-operation
    /// <c>conformance host project-select</c> method deliberately omits; hence the flag that replays it after an engine
    /// restart, so the new engine holds the same selection.
    /// </summary>
    public static readonly EngineOp<ProjectSelectArgs, ProjectView> ProjectSelect = new(
        "project.select", Json.ProjectSelectArgs, Json.ProjectView, EngineGate.None, ReplayOnRestart: true);
    /// <summary>
    /// ProjectReloadConfig and ProjectClose act on the project but, unlike ProjectSelect, do not
    /// set the replay flag.
    /// </summary>
    public static readonly EngineOp<ProjectReloadArgs, ProjectConfigResultView> ProjectReloadConfig = new(
        "project.reloadConfig", Json.ProjectReloadArgs, Json.ProjectConfigResultView, EngineGate.None);
    public static readonly EngineOp<EmptyArgs, EmptyResult> ProjectClose = new(
        "project.close", Json.EmptyArgs, Json.EmptyResult, EngineGate.None);
    public static readonly EngineOp<OpenExternalSweepArgs, OpenExternalSweepView> ProjectOpenExternalSweep = new(
        "project.openExternalSweep", Json.OpenExternalSweepArgs, Json.OpenExternalSweepView, EngineGate.None);
    public static readonly EngineOp<BaselinePanelArgs, string> ProjectBaselinePanel = new(
        "project.baselinePanel", Json.BaselinePanelArgs, Json.String, EngineGate.None);
    public static readonly EngineOp<PathArgs, AlFolderCheckView> ProjectIsAlProjectFolder = new(
        "project.isAlProjectFolder", Json.PathArgs, Json.AlFolderCheckView, EngineGate.None);
    /// <summary>
    /// ProjectForget and ProjectStoredSetupSweeps both take ForgetArgs, so the two ops share one
    /// argument schema even though their results differ.
    /// </summary>
    public static readonly EngineOp<ForgetArgs, ForgetResultView> ProjectForget = new(
        "project.forget", Json.ForgetArgs, Json.ForgetResultView, EngineGate.None);
    public static readonly EngineOp<PathsArgs, PathsView> PathsForProject = new(
        "paths.forProject", Json.PathsArgs, Json.PathsView, EngineGate.None);
    public static readonly EngineOp<EmptyArgs, string> PathsOutputRoot = new(
        "paths.outputRoot", Json.EmptyArgs, Json.String, EngineGate.None);
    public static readonly EngineOp<PathArgs, TextView> ArchiveUnpackSettingWarning = new(
        "archive.unpackSettingWarning", Json.PathArgs, Json.TextView, EngineGate.None);
    /// <summary>
    /// DiagnosticsRun uses EngineGate.Licensed, which names no entitlement, unlike the
    /// EngineGate.Entitled gates further down.
    /// </summary>
    public static readonly EngineOp<DiagnosticsRunArgs, DiagnosticsReportView> DiagnosticsRun = new(
        "diagnostics.run", Json.DiagnosticsRunArgs, Json.DiagnosticsReportView, EngineGate.Licensed);
    /// <summary>
    /// StalenessCheck and StalenessCheckOnOpen have identical argument and result types. They
    /// differ only in name and gate: the plain check needs a licence, while the on-open variant is
    /// ungated. A host therefore picks the gate by picking the op, not by changing the payload.
    /// </summary>
    public static readonly EngineOp<StalenessCheckArgs, StalenessReportView> StalenessCheck = new(
        "staleness.check", Json.StalenessCheckArgs, Json.StalenessReportView, EngineGate.Licensed);
    public static readonly EngineOp<StalenessCheckArgs, StalenessReportView> StalenessCheckOnOpen = new(
        "staleness.checkOnOpen", Json.StalenessCheckArgs, Json.StalenessReportView, EngineGate.None);
    /// <summary>
    /// Listing and setting preprocessor state are both ungated, while ExtractRun right after them
    /// requires a licence.
    /// </summary>
    public static readonly EngineOp<PreprocessorListArgs, PreprocessorListingView> PreprocessorList = new(
        "preprocessor.list", Json.PreprocessorListArgs, Json.PreprocessorListingView, EngineGate.None);
    public static readonly EngineOp<PreprocessorSetArgs, EmptyResult> PreprocessorSet = new(
        "preprocessor.set", Json.PreprocessorSetArgs, Json.EmptyResult, EngineGate.None);
    public static readonly EngineOp<ExtractArgs, ExtractionSummaryView> ExtractRun = new(
        "extract.run", Json.ExtractArgs, Json.ExtractionSummaryView, EngineGate.Licensed);
    /// <summary>
    /// TasksPlan and AnalysisStatus both use Entitled("tasks"). The entitlement is a plain string
    /// literal, so each op must spell it identically to fall under the same gate.
    /// </summary>
    public static readonly EngineOp<TasksPlanArgs, AnalysisBatchResultView> TasksPlan = new(
        "tasks.plan", Json.TasksPlanArgs, Json.AnalysisBatchResultView, EngineGate.Entitled("tasks"));
    public static readonly EngineOp<AnalysisStatusArgs, AnalysisStatusView> AnalysisStatus = new(
        "analysis.status", Json.AnalysisStatusArgs, Json.AnalysisStatusView, EngineGate.Entitled("tasks"));
    /// <summary>
    /// Describing and clearing caches are ungated, and both take EmptyArgs, so neither can be
    /// scoped to one project.
    /// </summary>
    public static readonly EngineOp<EmptyArgs, CachesView> CachesDescribe = new(
        "caches.describe", Json.EmptyArgs, Json.CachesView, EngineGate.None);
    public static readonly EngineOp<EmptyArgs, CachesClearView> CachesClearAll = new(
        "caches.clearAll", Json.EmptyArgs, Json.CachesClearView, EngineGate.None);
    /// <summary>
    /// SweepPrepare and SweepRun are both Licensed. Prepare returns a SweepPlanView, while Run
    /// takes its own SweepRunArgs.
    /// </summary>
    public static readonly EngineOp<SweepPrepareArgs, SweepPlanView> SweepPrepare = new(
        "sweep.prepare", Json.SweepPrepareArgs, Json.SweepPlanView, EngineGate.Licensed);
    public static readonly EngineOp<SweepRunArgs, SweepRunResultView> SweepRun = new(
        "sweep.run", Json.SweepRunArgs, Json.SweepRunResultView, EngineGate.Licensed);
    /// <summary>
    /// The setup ops use two gate levels. Verify, preview and write need only a licence, while
    /// InitFromExport, ExportMatchRun and SetupFieldUse need the "setup" entitlement.
    /// </summary>
    public static readonly EngineOp<BcSetupFeedArgs, BcSetupVerifyView> BcSetupVerify = new(
        "bcsetup.verify", Json.BcSetupFeedArgs, Json.BcSetupVerifyView, EngineGate.Licensed);
    public static readonly EngineOp<BcSetupBuildArgs, BcSetupPreviewView> BcSetupPreview = new(
        "bcsetup.preview", Json.BcSetupBuildArgs, Json.BcSetupPreviewView, EngineGate.Licensed);
    public static readonly EngineOp<BcSetupWriteArgs, BcSetupWriteView> BcSetupWrite = new(
        "bcsetup.write", Json.BcSetupWriteArgs, Json.BcSetupWriteView, EngineGate.Licensed);
    public static readonly EngineOp<BcSetupInitArgs, BcSetupInitView> BcSetupInitFromExport = new(
        "bcsetup.initFromExport", Json.BcSetupInitArgs, Json.BcSetupInitView, EngineGate.Entitled("setup"));
    public static readonly EngineOp<ExportMatchArgs, ExportMatchView> ExportMatchRun = new(
        "exportmatch.run", Json.ExportMatchArgs, Json.ExportMatchView, EngineGate.Entitled("setup"));
    public static readonly EngineOp<SetupFieldUseArgs, SetupFieldUseView> SetupFieldUse = new(
        "setup.fieldUse", Json.SetupFieldUseArgs, Json.SetupFieldUseView, EngineGate.Entitled("setup"));
    /// <summary>
    /// ProjectStoredSetupSweeps is ungated even though it sits among the setup-entitled ops. It
    /// reuses ForgetArgs rather than a setup argument type.
    /// </summary>
    public static readonly EngineOp<ForgetArgs, StoredSetupSweepsView> ProjectStoredSetupSweeps = new(
        "project.storedSetupSweeps", Json.ForgetArgs, Json.StoredSetupSweepsView, EngineGate.None);

    /// <summary>
    /// Lists each descriptor declared above exactly once, in declaration order. It is initialized
    /// last, so every element is already assigned. If it were moved above any descriptor, that
    /// entry would be captured as null. A new op needs both a field and an entry here, because
    /// nothing builds this list automatically.
    /// </summary>
    public static readonly IReadOnlyList<IEngineOp> All =
    [
        Hello, LicenceCheck, LicenceEnsure, LicenceHasEntitlement, LicenceValidate,
        EnrolRequestCode, EnrolComplete, DeviceRead, DeviceClear,
        UpdateCheck, UpdateNewInstallerPath, UpdateDownload, UpdateDeleteLeftovers,
        SettingsLoad, SettingsSave, SettingsRecentArtifactsFor, SettingsRecordRecentArtifact,
        SettingsRecordRecentProject, SettingsMaxRecentProjects,
        StorageApply, StorageDescribeEffective,
        CredentialsIsSupported, CredentialsGet, CredentialsSet, CredentialsDelete,
        ParallelismDescribe, McpSetupBuild, McpSetupTryResolveCliPath, McpSetupFolderFor, McpSetupWithholding,
        ProjectSelect, ProjectReloadConfig, ProjectClose, ProjectOpenExternalSweep, ProjectBaselinePanel,
        ProjectIsAlProjectFolder, ProjectForget,
        PathsForProject, PathsOutputRoot,
        ArchiveUnpackSettingWarning,
        DiagnosticsRun, StalenessCheck, StalenessCheckOnOpen,
        PreprocessorList, PreprocessorSet, ExtractRun, TasksPlan, AnalysisStatus,
        CachesDescribe, CachesClearAll,
        SweepPrepare, SweepRun,
        BcSetupVerify, BcSetupPreview, BcSetupWrite, BcSetupInitFromExport, ExportMatchRun,
        SetupFieldUse, ProjectStoredSetupSweeps
    ];
}
