/*
 * Records for an update check: the request arguments, and a result pairing a status with release
 * details that may be null.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record UpdateInfoView(
    string Version,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    DateTimeOffset PublishedUtc);

public sealed record UpdateCheckArgs(
    string Channel,
    string CurrentVersion,
    int TimeoutSeconds);

public sealed record UpdateCheckView(
    UpdateCheckStatusView Status,
    UpdateInfoView? Update);
