using JsonName = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Retorno de `storage.describe`, usado para montar a tela Storage.
/// </summary>
public sealed record StorageDescribeArgs(
    [property: JsonName("root")]         string? Root,
    [property: JsonName("temp")]         string? Temp,
    [property: JsonName("variables")]    Dictionary<string, string>? Variables,
    [property: JsonName("config_layer")] StorageLayerView? ConfigLayer);
