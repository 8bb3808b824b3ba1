/*
 * Immutable positional records carrying enrolment results, device sign-in state, and credential
 * target, secret and lookup data.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;
public sealed record EnrolmentResultView ( EnrolmentStatusView Status, string Reason, int? TrialDays, bool IsOk, string Message ) { }
public sealed record DeviceStateView ( bool SignedIn, string Email ) { }
public sealed record CredentialTargetArgs ( string Target ) { }
public sealed record CredentialSetArgs ( string Target, string Secret ) { }
/// <summary>
/// Holds only a found flag, not the secret.
/// </summary>
public sealed record CredentialLookupView ( bool Found ) { }
