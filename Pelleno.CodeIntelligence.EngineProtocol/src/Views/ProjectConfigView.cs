namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// One parsed <c>al.build.config.json</c>.
/// </summary>
public sealed record ProjectConfigView(
    string ConfigPath,
    string ConfigDir,
    bool Enabled,
    string RepoRoot,
    string? AlPackagesDir,
    SweepConfigView Sweep,
    BcConfigView Bc,
    string? SetupExportPath = null);
