namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Arguments naming the project root and file whose remembered state is requested.
/// </summary>
public sealed record RecentArtifactsForArgs(string ProjectRoot, string File);
