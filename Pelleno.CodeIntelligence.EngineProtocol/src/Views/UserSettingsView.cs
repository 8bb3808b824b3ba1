namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Persisted user preferences for the Code Intelligence settings panel. Every property
/// is optional so a partial/older settings file still deserializes;
/// a <c>null</c> means "not set".
/// </summary>
public sealed record UserSettingsView
{
    /// <summary>
    /// Update version the user chose to skip. Unset = nothing skipped.
    /// </summary>
    public string? SkippedUpdateVersion { get; init; }

    // ---- Main window geometry ----

    /// <summary>Main-window left edge. Unset = default placement.</summary>
    public double? WindowLeft { get; init; }

    /// <summary>Main-window top edge. Unset = default placement.</summary>
    public double? WindowTop { get; init; }

    /// <summary>Main-window width. Unset = default placement.</summary>
    public double? WindowWidth { get; init; }

    /// <summary>Main-window height. Unset = default placement.</summary>
    public double? WindowHeight { get; init; }

    /// <summary>Whether the main window was maximized.</summary>
    public bool? WindowMaximized { get; init; }

    /// <summary>
    /// The main page zoom (1.0 = 100%). Unset = 100%.
    /// </summary>
    public double? SiteZoomFactor { get; init; }

    /// <summary>
    /// Recently-opened folders/solutions.
    /// </summary>
    public IReadOnlyList<string> RecentProjects { get; init; }

    /// <summary>Whether the log panel is shown at startup.</summary>
    public bool? LogPanelVisible { get; init; }

    /// <summary>The log panel's height in pixels.</summary>
    public double? LogPanelHeight { get; init; }

    /// <summary>
    /// Remembered per-project state for recently opened folders/solutions.
    /// </summary>
    public IReadOnlyList<RecentArtifactView> RecentArtifacts { get; init; }

    /// <summary>
    /// Whether dependencies are included.
    /// </summary>
    public bool? IncludeDependencies { get; init; }

    /// <summary>Auto-discover PDB files and download symbols.</summary>
    public bool? AutoDownloadSymbols { get; init; }

    /// <summary>Extract Microsoft runtime/library sources.</summary>
    public bool? ExtractMicrosoftSource { get; init; }

    /// <summary>NuGet feeds to fetch package sources from, as raw source strings.</summary>
    public IReadOnlyList<string> NuGetFeeds { get; init; }

    /// <summary>
    /// Enabled dependency sources, by id.
    /// </summary>
    public IReadOnlyList<string>? DependencySources { get; init; }

    /// <summary>Whether the sweep runs when a project is opened.</summary>
    public bool? SweepOnOpen { get; init; }

    /// <summary>Whether diagnostics run when a project is opened.</summary>
    public bool? DiagnosticsOnOpen { get; init; }

    /// <summary>
    /// The MCP server on/off.
    /// </summary>
    public bool? McpEnabled { get; init; }

    /// <summary>
    /// Helper augmentation mode, as entered.
    /// </summary>
    public string? AugmentHelpers { get; init; }

    /// <summary>
    /// Concurrent-app slot count as entered. Null = the built-in default.
    /// </summary>
    public string? MaxParallelApps { get; init; }

    /// <summary>
    /// Concurrent-helper slot count as entered. Null = the built-in default.
    /// </summary>
    public string? MaxHelpers { get; init; }

    /// <summary>
    /// Persistent storage root override, or null for the standard location.
    /// </summary>
    public string? StorageRoot { get; init; }

    /// <summary>
    /// Temp root override, or null for the standard location.
    /// </summary>
    public string? StorageTemp { get; init; }
}
