namespace Pelleno.CodeIntelligence.EngineProtocol;

public static class EngineProtocol
{
    /// <summary>
    /// Both sides compare this number, so any change to frame shapes or wire strings here needs a
    /// bump.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// The host is launched by this file name, so renaming the executable breaks the launch.
    /// </summary>
    public const string HostExeName = "Pelleno.CodeIntelligence.EngineHost.exe";

    public const string EngineHostArg = "--engine-host";

    public const string HeadlessArg = "--headless";

    public static class Channels
    {
        public const string Status = "status";

        /// <summary>The log channels' prefix — a full channel is this plus a level (see <see cref="Log"/>). Deliberately not a complete wire string.</summary>
        public const string LogPrefix = "log.";

        /// <summary>
        /// Log("warn") gives "log.warn"; IsLog on that string gets "warn" back.
        /// </summary>
        public static string Log(string level) => LogPrefix + level;

        /// <summary>
        /// Ordinal match, so "LOG.info" is not a log channel; when false, level is set to an empty
        /// string rather than left unassigned.
        /// </summary>
        public static bool IsLog(string channel, out string level)
        {
            bool isLog = channel.StartsWith(LogPrefix, StringComparison.Ordinal);
            // The level is everything after the prefix, so "log.warn" gives "warn" and a bare
            // "log." gives an empty level.
            level = isLog ? channel.Substring(LogPrefix.Length) : "";
            return isLog;
        }

        public const string Report = "report";
    }

    /// <summary>Error kinds on the wire.</summary>
    public static class ErrorKinds
    {
        public const string Exception = "exception";
        public const string Canceled = "canceled";
        public const string Licence = "licence";
    }

    /// <summary>
    /// The frame's "kind" discriminator. Exposed as constants (not an enum) so consumers
    /// can switch on the exact wire strings without worrying about case conversions.
    /// </summary>
    public static class Kinds
    {
        public const string Call = "call";
        public const string Cancel = "cancel";
        public const string Event = "event";
        public const string Result = "result";
        public const string Error = "error";
    }
}
