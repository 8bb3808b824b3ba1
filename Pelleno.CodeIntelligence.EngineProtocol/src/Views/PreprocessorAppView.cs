using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// One Business Central app's preprocessor authoring state: symbols swept
/// from the project, the symbols configured for it and whether the
/// configuration is stale.
/// </summary>
public sealed record PreprocessorAppView(
    string AppId,
    string? AppName,
    PreprocessorSweptView Swept,
    IReadOnlyList<string> Configured,
    bool Stale);

/// <summary>Symbols swept from one app's project state, with the provenance they were swept from.</summary>
public sealed record PreprocessorSweptView(
    string Source,
    IReadOnlyList<string> Defined,
    IReadOnlyList<string> Tested,
    PreprocessorDetectedView Detected);

/// <summary>Symbols detected from the app's source files themselves.</summary>
public sealed record PreprocessorDetectedView(string Source, IReadOnlyList<string> Defined);
