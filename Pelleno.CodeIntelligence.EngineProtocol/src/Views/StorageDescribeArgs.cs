using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Retorno de `storage.describe`, usado para montar a tela Storage.
/// </summary>
public sealed record StorageDescribeArgs(
    [property: JsonPropertyName("root")]         string? Root,
    [property: JsonPropertyName("temp")]         string? Temp,
    [property: JsonPropertyName("variables")]    Dictionary<string, string>? Variables,
    [property: JsonPropertyName("config_layer")] StorageLayerView? ConfigLayer);
