/*
 * Records for the host-to-GUI direction of the protocol, each property bound to a fixed camelCase
 * JSON name by attribute. HostMessage is the envelope, with optional fields defaulting to null,
 * and HostError carries failure details inside it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol;

/// <summary>Host→GUI envelope: a response, an event, or a log line.</summary>
public sealed record HostMessage(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("channel")] string? Channel = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("payload")] JsonElement? Payload = null,
    [property: JsonPropertyName("error")] HostError? Error = null);

public sealed record HostError(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("logText")] string? LogText = null,
    [property: JsonPropertyName("typeChain")] string[]? TypeChain = null);

/// <summary>
/// Value-type record; Payload has no default, so every construction must supply it, even as null.
/// </summary>
public readonly record struct EngineEvent(
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("payload")] JsonElement? Payload);
