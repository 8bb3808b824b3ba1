/*
 * Five enrolment outcomes; Ok is zero, so a default value reads as Ok.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public enum EnrolmentStatusView
{
    Ok,
    Offline,
    ServerFailed,
    Refused,
    TryAgainLater,
}
