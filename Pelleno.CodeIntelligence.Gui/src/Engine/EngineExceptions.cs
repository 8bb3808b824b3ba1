using System.IO;
using Pelleno.CodeIntelligence.EngineProtocol;

namespace Pelleno.CodeIntelligence.Gui.Engine;

/// <summary>The engine host could not be reached or stopped: the GUI's side of the boundary failed, not the engine's work.</summary>
internal class EngineHostException(string message) : Exception(message);

/// <summary>The engine host cannot be used at all: it is missing, another version, or failed its handshake.</summary>
internal sealed class EngineHostUnavailableException(string message) : EngineHostException(message);

/// <summary>An engine error whose .NET type the GUI does not catch by name.</summary>
internal sealed class EngineApiException(string message) : Exception(message);

/// <summary>The licence refused the op: <see cref="DialogText"/> for the user, <see cref="LogText"/> for the log.</summary>
internal sealed class LicenceRefusedException(string dialogText, string? logText) : Exception(dialogText)
{
    public string DialogText { get; } = dialogText;
    public string? LogText { get; } = logText;
}

/// <summary>Turns an engine error frame back into the exception the GUI's views catch.</summary>
internal static class EngineExceptions
{
    // The types the views catch by name; the engine's own types reach them through their base types.
    private static readonly Dictionary<string, Func<string, Exception>> Known = new(StringComparer.Ordinal)
    {
        [typeof(InvalidOperationException).FullName!] = m => new InvalidOperationException(m),
        [typeof(ArgumentException).FullName!] = m => new ArgumentException(m),
        [typeof(IOException).FullName!] = m => new IOException(m),
        [typeof(UnauthorizedAccessException).FullName!] = m => new UnauthorizedAccessException(m),
        [typeof(DirectoryNotFoundException).FullName!] = m => new DirectoryNotFoundException(m),
        [typeof(FileNotFoundException).FullName!] = m => new FileNotFoundException(m),
        [typeof(NotSupportedException).FullName!] = m => new NotSupportedException(m),
    };

    public static Exception Rehydrate(HostError error)
    {
        if (error.Kind == EngineProtocol.EngineProtocol.ErrorKinds.Licence)
            return new LicenceRefusedException(error.Message, error.LogText);
        if (error.Kind == EngineProtocol.EngineProtocol.ErrorKinds.Canceled)
            return new OperationCanceledException(error.Message);
        // The thrown type first, then its base types nearest first.
        foreach (var type in error.TypeChain is null ? [error.Type] : error.TypeChain.Prepend(error.Type))
            if (Known.TryGetValue(type, out var make))
                return make(error.Message);
        return new EngineApiException(error.Message);
    }
}
