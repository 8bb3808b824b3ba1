using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>Args of the analysis status op.</summary>
public sealed record AnalysisStatusArgs(
    [property: JsonPropertyName("registersRoot")] string RegistersRoot);

/// <summary>One object's analysis state.</summary>
public sealed record AnalysisStatusRowView(
    [property: JsonPropertyName("objectType")] int ObjectType,
    [property: JsonPropertyName("objectId")] int ObjectId,
    [property: JsonPropertyName("objectName")] string ObjectName,
    [property: JsonPropertyName("appName")] string AppName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("reason")] string Reason);
