using JsonName = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Storage layer mirror recortado pelos campos que a TUI realmente renderiza.
/// </summary>
public sealed record StorageLayerView(
    [property: JsonName("root")]     string? Root,
    [property: JsonName("temp")]     string? Temp,
    [property: JsonName("warn_gb")]  double? WarnFreeGb,
    [property: JsonName("refuse_gb")] double? RefuseFreeGb,
    [property: JsonName("origin")]   string? Origin);
