namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
///     The MCP command-line path.
/// </summary>
public sealed record McpCliPathView(string Path);
