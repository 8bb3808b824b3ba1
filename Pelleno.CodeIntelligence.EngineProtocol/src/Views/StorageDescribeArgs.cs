using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Arguments of `storage.describeEffective`: the folders as typed, for the Storage screen.
/// </summary>
public sealed record StorageDescribeArgs(
    [property: JsonPropertyName("root")]         string? Root,
    [property: JsonPropertyName("temp")]         string? Temp,
    [property: JsonPropertyName("variables")]    Dictionary<string, string>? Variables,
    [property: JsonPropertyName("config_layer")] StorageLayerView? ConfigLayer);
