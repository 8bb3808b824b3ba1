using System.Diagnostics;
using System.IO;

namespace Pelleno.CodeIntelligence.Gui.Engine;

// Finds the Engine Host executable: next to the Gui, or in the engine-host subfolder beside it.
internal static class EngineHostLocator
{
    private const string DevSubfolder = "engine-host";

    /// <summary>Fully qualified path of the host executable. Throws if it cannot be found.</summary>
    public static string Resolve(string? dir = null)
    {
        // Environment.ProcessPath is used first, with AppContext.BaseDirectory as a fallback when
        // it is null.
        dir ??= Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

        var next = Path.Combine(dir, EngineProtocol.EngineProtocol.HostExeName);
        // The executable next to the Gui wins over the subfolder copy when both exist.
        if (File.Exists(next)) return next;

        var source = Path.Combine(dir, DevSubfolder, EngineProtocol.EngineProtocol.HostExeName);
        if (File.Exists(source)) return source;

        // The message names only the first path tried, not the subfolder.
        throw new EngineHostUnavailableException(
            "Pelleno could not find its engine component: " + next + ". Reinstall Pelleno Code Intelligence.");
    }

    /// <summary>The bits on disk must be exactly our product version.</summary>
    public static void VersionCheck(string path, Version expected)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        // All four file version parts are compared, so a build or revision difference also refuses
        // the host.
        var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        if (version != expected)
            throw new EngineHostUnavailableException(
                $"Pelleno's engine component ({path}) is version {version}, but this application is version {expected}. Reinstall Pelleno Code Intelligence.");
    }
}
