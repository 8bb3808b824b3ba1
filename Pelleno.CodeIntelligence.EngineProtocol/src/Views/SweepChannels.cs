/*
 * Holds event channel names, three of which share a dotted sweep prefix while the download channel
 * has none, plus a three-outcome enum for update check results.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public static class SweepChannels
{
    public const string Progress = "sweep.progress";

    public const string Flags = "sweep.flags";

    public const string Adopt = "sweep.adopt";
}

public static class UpdateChannels
{
    public const string Download = "download";
}

public enum UpdateCheckStatusView
{
    /// <summary>Catalog read fine; nothing newer.</summary>
    UpToDate,
    /// <summary>A newer release exists.</summary>
    UpdateAvailable,
    CheckFailed,
}
