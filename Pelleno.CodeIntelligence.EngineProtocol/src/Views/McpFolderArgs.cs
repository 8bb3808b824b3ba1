namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
///     Input: the folder to ask about.
/// </summary>
public sealed record McpFolderArgs(string Path);
