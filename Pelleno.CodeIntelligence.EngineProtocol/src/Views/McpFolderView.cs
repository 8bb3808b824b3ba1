namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
///     A folder's MCP view: its path.
/// </summary>
public sealed record McpFolderView(string Path);
