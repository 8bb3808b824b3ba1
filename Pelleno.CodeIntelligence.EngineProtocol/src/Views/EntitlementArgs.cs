/*
 * Params payload naming a single entitlement by its string name.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record EntitlementArgs(string Name);
