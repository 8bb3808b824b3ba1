namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Result of a licence check. <see cref="Allowed"/> is true when
/// the licence allows the requested capability; <see cref="DenialLog"/>
/// carries the denial text for logging and <see cref="DenialDialog"/>
/// the variant for user-facing dialogs.
/// </summary>
public sealed record LicenceEnsureView(
    bool Allowed,
    string? DenialLog,
    string? DenialDialog);
