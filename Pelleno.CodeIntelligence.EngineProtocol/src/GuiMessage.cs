using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol;

/// <summary>The GUI→Host command envelope.</summary>
public sealed record GuiMessage(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("op")] string? Op = null,
    [property: JsonPropertyName("args")] JsonElement? Args = null);
