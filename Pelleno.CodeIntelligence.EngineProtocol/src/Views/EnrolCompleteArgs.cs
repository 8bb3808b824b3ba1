/*
 * Params payload pairing an email address with an enrolment code.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record EnrolCompleteArgs(string Email, string Code);
