namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Result of partner validation. <see cref="RefusalReason"/> carries the
/// reason when validation is refused.
/// </summary>
public sealed record PartnerValidationView(
    PartnerValidationStatusView Status,
    string? RefusalReason);
