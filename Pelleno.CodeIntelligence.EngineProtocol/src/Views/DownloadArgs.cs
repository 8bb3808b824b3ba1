/*
 * An immutable record that pairs an UpdateInfoView with a destination path.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record DownloadArgs(UpdateInfoView Update, string DestPath);
