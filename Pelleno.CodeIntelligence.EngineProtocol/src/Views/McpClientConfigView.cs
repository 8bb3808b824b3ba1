namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
///     One client's MCP file — what it's called, what it holds, where it lives.
/// </summary>
public sealed record McpClientConfigView(
    string ClientName,
    string FileName,
    string FileDirectory,
    string Json,
    string FullPath);
