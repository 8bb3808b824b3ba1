namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>Level names as they appear on the wire.</summary>
public static class HostLogLevels
{
    /// <summary>
    /// These are the suffixes passed to Channels.Log, giving "log.info", "log.warn" and
    /// "log.error".
    /// </summary>
    public const string Info = "info";
    public const string Warn = "warn";
    public const string Error = "error";
}
