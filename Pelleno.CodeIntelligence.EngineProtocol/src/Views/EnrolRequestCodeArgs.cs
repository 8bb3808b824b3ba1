/*
 * Params payload requesting a code for an email, flagging trial requests.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public sealed record EnrolRequestCodeArgs(string Email, bool Trial);
