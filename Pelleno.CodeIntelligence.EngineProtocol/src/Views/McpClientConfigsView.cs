namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
///     The known MCP client configuration files and their locations.
/// </summary>
public sealed record McpClientConfigsView(McpClientConfigView[] Configs);
