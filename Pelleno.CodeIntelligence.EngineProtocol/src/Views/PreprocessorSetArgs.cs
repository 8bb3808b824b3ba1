using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// <c>preprocessor.set</c> arguments: the symbol set to configure for one app.
/// </summary>
public sealed record PreprocessorSetArgs(
    string ProjectRoot,
    string AppId,
    string? AppName,
    IReadOnlyList<string> Symbols);
