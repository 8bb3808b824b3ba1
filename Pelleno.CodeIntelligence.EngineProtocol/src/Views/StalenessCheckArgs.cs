namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Staleness-check subject for the custom setup view. When BOTH
/// <see cref="RegistersRoot" /> and <see cref="ProjectRoot" /> are supplied,
/// setup-view attaches a <c>staleness</c> block comparing the per-app freshness
/// receipts under <c>RegistersRoot/setup</c> against the project roots named by
/// <c>app.json</c>. Either field omitted means no staleness comparison — the
/// engine cannot reconstruct the consumer's project pairing from a registers
/// artifact alone.
/// </summary>
public sealed record StalenessCheckArgs(
    string RegistersRoot,
    string ProjectRoot);
