namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Arguments for writing the given settings snapshot to the named file.
/// </summary>
public sealed record SettingsSaveArgs(UserSettingsView Settings, string File);
