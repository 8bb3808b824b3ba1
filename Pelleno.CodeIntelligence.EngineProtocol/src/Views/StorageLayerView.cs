using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// A storage layer, cut down to the fields the screen actually shows.
/// </summary>
public sealed record StorageLayerView(
    [property: JsonPropertyName("root")]     string? Root,
    [property: JsonPropertyName("temp")]     string? Temp,
    [property: JsonPropertyName("warn_gb")]  double? WarnFreeGb,
    [property: JsonPropertyName("refuse_gb")] double? RefuseFreeGb,
    [property: JsonPropertyName("origin")]   string? Origin);
