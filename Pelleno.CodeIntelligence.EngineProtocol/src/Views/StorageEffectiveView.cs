using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Result of `storage.describeEffective`: the paths in effect after an apply.
/// </summary>
public sealed record StorageEffectiveView(
    [property: JsonPropertyName("root")] string? Root,
    [property: JsonPropertyName("temp")] string? Temp);
