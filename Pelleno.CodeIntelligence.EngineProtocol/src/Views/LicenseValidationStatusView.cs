/*
 * Eleven validation outcomes; Valid is the zero value, so an unset status defaults to Valid.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public enum LicenseValidationStatusView
{
    Valid,
    Malformed,
    InvalidSignature,
    Expired,
    ClockRollbackSuspected,
    OfflineLicenseRetired,
    NotForThisMachine,
    NotYetValid,
    WrongIssuer,
    WrongProduct,
    WrongHolderKind,
}
