using Pelleno.CodeIntelligence.EngineProtocol.Views;
using static Pelleno.CodeIntelligence.Gui.Engine.EngineApi;

namespace Pelleno.CodeIntelligence.Gui;

/// <summary>Process-wide GUI selection state shared by the shell and the page views.</summary>
/// <remarks>
/// <para>
/// Pages read these paths lazily and assume they can already be resolved, so leaving a field stale silently changes what the next page reads rather
/// than failing up front. Most assignments therefore go through a property setter that raises <see cref="Changed"/>.
/// <see cref="IsExternalSweep"/> is a derived view rather than separate state.
/// </para>
/// <para>Nothing here is thread-safe: the GUI treats all of it as UI-thread-only.</para>
/// </remarks>
public static class AppState
{
    /// <summary>
    /// These backing fields are written directly only where several values must change under a
    /// single Changed.
    /// </summary>
    private static string? _projectRoot;
    private static ProjectConfigView? _resolvedConfig;
    private static string? _lastRegistersRoot;
    private static string? _lastSiteDir;
    private static string? _extractedSourceDir;
    private static DiagnosticsReportView? _lastDiagnosticsReport;
    private static string? _lastDiagnosticsProblem;
    private static string? _externalRegistersRoot;

    /// <summary>Raised whenever the selection state changes. The window uses it to refresh the header, sidebar and page chrome in one place.</summary>
    public static event Action? Changed;
    /// <summary>
    /// Every setter raises Changed even when the value is unchanged.
    /// </summary>
    public static string? ProjectRoot { get => _projectRoot; set { _projectRoot = value; Changed?.Invoke(); } }
    /// <summary>Validation text for an existing but unreadable <c>pelleno.config.json</c>.</summary>
    /// <remarks>Kept separate from <see cref="ResolvedConfig"/> so a missing config (valid) and a broken one (not) are not the same state.</remarks>
    public static string? ConfigError { get; private set; }
    public static ProjectConfigView? ResolvedConfig { get => _resolvedConfig; set { _resolvedConfig = value; Changed?.Invoke(); } }
    /// <summary>Register root of the sweep the current view should read; may deliberately differ from the project's current sweep.</summary>
    public static string? LastRegistersRoot { get => _lastRegistersRoot; set { _lastRegistersRoot = value; Changed?.Invoke(); } }
    /// <summary>Build directory of the docsify site the preview tabs currently expose.</summary>
    public static string? LastSiteDir { get => _lastSiteDir; set { _lastSiteDir = value; Changed?.Invoke(); } }
    /// <summary>Temp directory extracted by the live engine from a browser-opened source archive; null serves the project's live source.</summary>
    public static string? ExtractedSourceDir { get => _extractedSourceDir; set { _extractedSourceDir = value; Changed?.Invoke(); } }
    /// <summary>Most recent non-fatal diagnostics report for either the project sweep or an externally-opened archive.</summary>
    public static DiagnosticsReportView? LastDiagnosticsReport { get => _lastDiagnosticsReport; set { _lastDiagnosticsReport = value; _lastDiagnosticsProblem = null; Changed?.Invoke(); } }

    /// <summary>Failure detail reported alongside <see cref="LastDiagnosticsReport"/> when the report could not be read; null otherwise.</summary>
    public static string? LastDiagnosticsProblem => _lastDiagnosticsProblem;

    /// <summary>Points the shared diagnostics state at a new report and its failure detail together, so a page reads one coherent pair.</summary>
    private static void AdoptDiagnostics(DiagnosticsReportView? report, string? problem)
    {
        // The fields are written directly so that Changed fires once for the pair. Going through
        // the LastDiagnosticsReport setter would wipe the problem and fire twice.
        _lastDiagnosticsReport = report;
        _lastDiagnosticsProblem = problem;
        Changed?.Invoke();
    }

    /// <summary>
    /// Selects a project, pointing the app at its config and its newest sweep/site so every tab loads real data. This is what clicking a recent
    /// project card actually does.
    /// </summary>
    public static void SelectProject(string projectRoot)
    {
        // Each assignment below raises Changed on its own. Listeners can therefore briefly see the
        // new root alongside the previous project's config, sweep and site.
        ProjectRoot = projectRoot;
        ExternalRegistersRoot = null; // leaving any provenance-limited external archive; the project's own sweeps are back
        ExtractedSourceDir = null;    // that archive's extracted temp wasn't ours to delete, and wasn't this view's concern once we switch
        // ConfigError raises no Changed of its own, so it is reset first. The setters that follow
        // announce it.
        ConfigError = null;

        ProjectView project = Project.Select(projectRoot);
        string? error = project.ConfigError;
        if (error is not null)
        {
            AppLog.Error($"pelleno.config.json is present but could not be read: {error}");
            ConfigError = error;
            // A broken config leaves ResolvedConfig null, just as a missing one does. Only
            // ConfigError tells the two apart.
            ResolvedConfig = null;
        }
        else
        {
            ResolvedConfig = project.Config;
        }

        // These are set to null when the project has no sweep or site, so pages do not keep
        // reading the previous project's artifacts.
        LastRegistersRoot = project.HasSweep ? project.RegistersRoot : null;
        LastSiteDir = project.HasSite ? project.SiteDir : null;
        AdoptDiagnostics(project.Diagnostics, project.DiagnosticsProblem);
    }

    /// <summary>Re-resolves <see cref="ResolvedConfig"/> from <see cref="ProjectRoot"/>'s <c>pelleno.config.json</c>.</summary>
    /// <remarks>
    /// <para>
    /// Called whenever this process is about to start a pipeline run, so that editing the file on disk and running Export/Build in the same
    /// session uses what the file says right then rather than what was read at project-select time.
    /// </para>
    /// <para>
    /// Deliberately leaves <see cref="LastRegistersRoot"/> and <see cref="LastSiteDir"/> untouched: those point at already-produced artifacts,
    /// and switching an open sweep or site page out from under the viewer is a different behavior than refreshing the config.
    /// </para>
    /// </remarks>
    public static void ReloadConfig()
    {
        // With no project selected, both the config and its error are left as they are.
        if (string.IsNullOrEmpty(ProjectRoot))
        {
            return;
        }

        // The error is cleared first so a file that has since been fixed drops its old error.
        ConfigError = null;
        ProjectConfigResultView result = Project.ReloadConfig(ProjectRoot);
        string? error = result.ConfigError;
        if (error is not null)
        {
            AppLog.Error($"pelleno.config.json is present but could not be read: {error}");
            ConfigError = error;
            ResolvedConfig = null;
            return;
        }

        ResolvedConfig = result.Config;
    }

    /// <summary>Linked sweep opened directly from an external register archive location. Null while viewing the project's own sweeps.</summary>
    /// <remarks>
    /// Unlike <see cref="LastRegistersRoot"/> (which merely switches the page within the project's own history), this marks the whole
    /// register view as provenance-limited (see <see cref="TryOpenExternalSweep"/>) until a project is selected again, which clears this.
    /// </remarks>
    public static string? ExternalRegistersRoot { get => _externalRegistersRoot; private set { _externalRegistersRoot = value; Changed?.Invoke(); } }

    /// <summary>True while the register view is showing an externally-opened (possibly archive-embedded) sweep rather than the project's own.</summary>
    public static bool IsExternalSweep => _externalRegistersRoot is not null;

    /// <summary>
    /// Opens a sweep from outside <c>.pelleno/</c> - a real <c>registers</c> folder or a <c>.zip</c> of one - for registers/diagnostics
    /// viewing only. The GUI never extracts the archive itself: the engine does the work and the GUI adopts the result.
    /// </summary>
    /// <remarks>
    /// On success this becomes both the external and the last register root, and the archive's diagnostics replace the current ones.
    /// </remarks>
    /// <param name="registersRootOrArchive">A registers bundle directory or a <c>.zip</c> containing one.</param>
    /// <param name="cacheRoot">Engine source-archive cache root (e.g. <c>&lt;project&gt;/.pelleno/cache/source</c>); must be outside <paramref name="registersRootOrArchive"/>.</param>
    /// <param name="repoRoot">
    /// The project's own source root, when known. Defaults to the currently selected project's resolved source root (falling back to its
    /// project root only when no source root is resolvable); pass explicitly from a caller that has no GUI-selected project.
    /// </param>
    public static bool TryOpenExternalSweep(string registersRootOrArchive, string cacheRoot, out string? problem, string? repoRoot = null)
    {
        // The repo root is taken from the explicit argument, then the config's RepoRoot, then
        // ProjectRoot. It is null only when none of these is set.
        OpenExternalSweepView opened = Project.OpenExternalSweep(registersRootOrArchive, cacheRoot, repoRoot ?? ResolvedConfig?.RepoRoot ?? ProjectRoot);
        // The out parameter is always assigned, whether the open succeeded or not.
        problem = opened.Problem;
        return AdoptExternalSweep(opened);
    }

    /// <summary>Async form of <see cref="TryOpenExternalSweep"/> that does not block the UI thread on the engine's work.</summary>
    public static async Task<(bool Opened, string? Problem)> TryOpenExternalSweepAsync(string registersRootOrArchive, string? cacheRoot = null, string? repoRoot = null)
    {
        OpenExternalSweepView opened = await Project.OpenExternalSweepAsync(registersRootOrArchive, cacheRoot, repoRoot ?? ResolvedConfig?.RepoRoot ?? ProjectRoot);
        return (AdoptExternalSweep(opened), opened.Problem);
    }

    private static bool AdoptExternalSweep(OpenExternalSweepView opened)
    {
        // A failed open changes nothing here, so the current sweep and diagnostics stay on screen.
        if (!opened.Opened)
        {
            return false;
        }

        // The external root is set before the last root, so a listener that sees the new root
        // already finds IsExternalSweep true.
        ExternalRegistersRoot = opened.RegistersRoot;
        LastRegistersRoot = opened.RegistersRoot;
        AdoptDiagnostics(opened.Diagnostics, opened.DiagnosticsProblem);
        return true;
    }

    /// <summary>Drops an externally-opened sweep, returning the register view to the project's own newest sweep.</summary>
    public static void CloseExternalSweep()
    {
        // With no external sweep open this does nothing, so a sweep picked within the project's
        // own history is kept.
        if (_externalRegistersRoot is null)
        {
            return;
        }

        ExternalRegistersRoot = null;
        string? root = ProjectRoot;
        // Re-running SelectProject re-resolves the project's own sweep/diagnostics and clears the browser-source fields that were
        // specific to that same external archive's registers folder.
        if (root is not null)
        {
            SelectProject(root);
        }
    }

    /// <summary>Deselects the current project, returning the shell to its empty choose-a-project state.</summary>
    public static void CloseProject()
    {
        ProjectRoot = null;
        Project.Close();

        ResolvedConfig = null;
        ConfigError = null;
        ExternalRegistersRoot = null;
        LastRegistersRoot = null;
        LastSiteDir = null;
        ExtractedSourceDir = null;
        // The setter also clears LastDiagnosticsProblem.
        LastDiagnosticsReport = null;
    }

    /// <summary>Computes the registers folder for a project, based on its config directory when one is known.</summary>
    public static string ComputeRegistersRoot(string projectRoot, ProjectConfigView? cfg)
    {
        // Without a config, paths are resolved from the project root. With one, they follow its
        // ConfigDir, which may be a different folder.
        string configDir = cfg?.ConfigDir ?? projectRoot;
        return Paths.ForProject(configDir).RegistersRoot;
    }

    /// <summary>Computes the built site folder for a project, based on its config directory when one is known.</summary>
    public static string ComputeSiteDir(string projectRoot, ProjectConfigView? cfg)
    {
        string configDir = cfg?.ConfigDir ?? projectRoot;
        return Paths.ForProject(configDir).SiteDir;
    }
}
