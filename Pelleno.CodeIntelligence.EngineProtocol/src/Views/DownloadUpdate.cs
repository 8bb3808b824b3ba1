namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public enum DownloadUpdateStatusView
{
    /// <summary>Downloaded, hash-verified, and written to <c>DownloadArgs.DestPath</c>.</summary>
    Verified,
    DownloadFailed,
    /// <summary>Bytes arrived but didn't hash to the catalog entry.</summary>
    HashMismatch,
    /// <summary>
    /// The British spelling here differs from ErrorKinds.Canceled; keep each as it stands because
    /// the names travel on the wire.
    /// </summary>
    Cancelled,
}

/// <summary>
/// ErrorDetail is nullable and gives free text on failure; Verified needs none.
/// </summary>
public sealed record DownloadUpdateResultView(DownloadUpdateStatusView Status, string? ErrorDetail);
