/*
 * TotalBytes is nullable, so consumers must allow for progress without a total.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record DownloadProgressView(long BytesReceived, long? TotalBytes);
