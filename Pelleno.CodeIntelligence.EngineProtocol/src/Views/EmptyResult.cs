namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Empty result payload for methods that return nothing. Carried as its own
/// type so the wire shape is explicit ({} on the wire, no nulls).
/// </summary>
public sealed record EmptyResult;
