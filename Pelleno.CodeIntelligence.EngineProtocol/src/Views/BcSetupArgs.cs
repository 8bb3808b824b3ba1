namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The feed inputs of a setup: the version, the country and the feed URLs.
/// </summary>
public sealed record BcSetupFeedArgs(
    string Version,
    string Country,
    string[] FeedUrls);

/// <summary>
/// The build inputs of a setup: the feed inputs plus the export path, the Microsoft apps
/// and the export date.
/// </summary>
public sealed record BcSetupBuildArgs(
    string Version,
    string Country,
    string[] FeedUrls,
    string ExportPath,
    string? MicrosoftApps,
    string ExportDate);

/// <summary>
/// The write inputs of a setup: the build inputs plus the project root and the output path.
/// </summary>
public sealed record BcSetupWriteArgs(
    string Version,
    string Country,
    string[] FeedUrls,
    string ExportPath,
    string? MicrosoftApps,
    string ExportDate,
    string ProjectRoot,
    string? OutputPath);
