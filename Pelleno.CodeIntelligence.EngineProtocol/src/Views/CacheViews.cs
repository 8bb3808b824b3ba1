/*
 * Records carrying the status and clear results for the analysis and artifacts caches, plus
 * formatters that turn an entry count and byte total into summary text.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record CacheStatusView(int Entries, long Bytes, string Directory, string Summary);

public sealed record CachesView(
    CacheStatusView Analysis,
    CacheStatusView Artifacts,
    int AnalysisRetentionDays,
    int ArtifactRetentionDays);

public sealed record CacheClearView(
    int EntriesRemoved,
    long BytesRemoved,
    IReadOnlyList<string> Failures);

public sealed record CachesClearView(
    CacheClearView Analysis,
    CacheClearView Artifacts);

public static class CacheText
{
    /// <summary>
    /// Bytes become megabytes by dividing by 1024 twice, so 1200 entries and 3,145,728 bytes give
    /// "1,200 entries, 3.0 MB" under an English culture.
    /// </summary>
    public static string AnalysisSummary(int entries, long bytes) =>
        $"{entries:N0} entries, {bytes / 1024d / 1024d:N1} MB";

    public static string ArtifactsSummary(int entries, long bytes) =>
        $"{entries:N0} unpacked archive(s), {bytes / 1024d / 1024d:N1} MB";
}
