namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Empty params payload for methods that take no input. Carried as its own
/// type so the wire shape is explicit ({} on the wire, no nulls).
/// </summary>
public sealed record EmptyArgs;
