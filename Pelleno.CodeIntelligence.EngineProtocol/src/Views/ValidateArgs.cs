/*
 * Params payload for validation carrying a time limit in whole seconds.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record ValidateArgs(int TimeoutSeconds);
