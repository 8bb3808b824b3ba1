/*
 * Full licence snapshot sent over the wire; licensee, optional texts, file path and
 * last-known-good UTC time may be null.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

using System;

public sealed record LicenceView(
    bool IsValid,
    LicenseValidationStatusView Status,
    string? Licensee,
    bool Trial,
    string TermText,
    string? FailureText,
    string? DenialLog,
    string? DenialDialog,
    string[] Entitlements,
    string? LicenseFilePath,
    DateTimeOffset? LastKnownGoodUtc);
