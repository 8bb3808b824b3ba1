namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Arguments naming a settings JSON file to read.
/// </summary>
public sealed record SettingsFileArgs(string File);
