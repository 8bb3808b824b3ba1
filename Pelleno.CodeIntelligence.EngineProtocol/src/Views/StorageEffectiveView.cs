using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Resultado do método `storage.set` — paths efetivos depois do apply.
/// </summary>
public sealed record StorageEffectiveView(
    [property: JsonPropertyName("root")] string? Root,
    [property: JsonPropertyName("temp")] string? Temp);
