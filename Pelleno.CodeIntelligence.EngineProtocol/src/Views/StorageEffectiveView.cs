using JsonName = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Resultado do método `storage.set` — paths efetivos depois do apply.
/// </summary>
public sealed record StorageEffectiveView(
    [property: JsonName("root")] string? Root,
    [property: JsonName("temp")] string? Temp);
