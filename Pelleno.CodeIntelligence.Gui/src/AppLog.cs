namespace Pelleno.CodeIntelligence.Gui;

/// <summary>Severity of a <see cref="LogEntry"/>, consumed by the Activity tab to tint each line.</summary>
public enum LogLevel
{
    Info,
    Warning,
    Error
}

/// <summary>A single Activity-log line together with the level it should be tinted by.</summary>
public readonly record struct LogEntry(LogLevel Level, string Text);

/// <summary>In-memory activity log bridging mutations anywhere in the application to the visible Activity tab.</summary>
public static class AppLog
{
    /// <summary>Raised for every logged message, already prefixed with a local timestamp. The window appends it to the UI list.</summary>
    public static event Action<LogEntry>? MessageLogged;

    /// <summary>
    /// Info entries carry no prefix; only warnings and errors are tagged.
    /// </summary>
    public static void Info(string message) => Emit(LogLevel.Info, message);

    /// <summary>Logs a warning. Convenience wrapper over <see cref="Emit"/> so call sites remain self-documenting.</summary>
    public static void Warn(string message) => Emit(LogLevel.Warning, "WARN: " + message);

    /// <summary>Logs an error. Convenience wrapper over <see cref="Emit"/> so call sites remain self-documenting.</summary>
    public static void Error(string message) => Emit(LogLevel.Error, "ERROR: " + message);

    /// <summary>
    /// Subscribers run synchronously on the calling thread. With no subscriber the entry is
    /// dropped. The timestamp is local HH:mm:ss with no date.
    /// </summary>
    private static void Emit(LogLevel level, string message)
        => MessageLogged?.Invoke(new LogEntry(level, $"[{DateTime.Now:HH:mm:ss}] {message}"));
}
