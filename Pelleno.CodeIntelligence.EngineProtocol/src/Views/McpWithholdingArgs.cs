using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
///     Input: the registers root and the project root.
/// </summary>
public sealed record McpWithholdingArgs(string RegistersRoot, string ProjectRoot);

/// <summary>
///     What running a folder's compile action comes back with — the raw lines, flagged when the action failed.
/// </summary>
public sealed record WithholdingLinesView(IReadOnlyList<string> Lines, bool IsError);

/// <summary>
///     Input for listing preprocessed apps: the registers root and the project root.
/// </summary>
public sealed record PreprocessorListArgs(string RegistersRoot, string ProjectRoot);

/// <summary>
///     The listed apps, how many of them are stale, and advice.
/// </summary>
public sealed record PreprocessorListingView(
    IReadOnlyList<PreprocessorAppView> Apps,
    int StaleCount,
    string Advice);
