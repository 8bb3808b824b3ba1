/*
 * Argument record holding a directory path that may be null.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record DirectoryArgs(string? Directory);
