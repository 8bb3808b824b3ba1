/*
 * Four partner validation outcomes; the default zero value is Validated.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public enum PartnerValidationStatusView
{
    Validated,
    NotConfigured,
    Offline,
    Refused,
}
