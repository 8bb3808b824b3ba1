namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>Remembered state for one recently opened solution/project.</summary>
public sealed record RecentArtifactView(string ProjectRoot, string Path);
