using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>The bridge's verdict on one page message.</summary>
public sealed record SiteEditorBridgeOutcome(bool Opened, string? Refusal)
{
    /// <summary>A message the bridge did not act on, with the reason.</summary>
    public static SiteEditorBridgeOutcome Refused(string reason) => new(false, reason);
}

/// <summary>
/// Acts on a "Follow along" page's request to open its source markup at a line: validates the
/// Web Messages postMessage payload and, only for an in-range .al path, hands the file and line
/// to the editor launcher. The message comes from a browser the user controls, so every field is
/// checked: the posting page must be a file page inside the site folder, and the path must be
/// relative, free of <c>..</c>, inside the project root, and name an existing .al file.
/// </summary>
public sealed class SiteEditorBridge(IEditorLauncher launcher)
{
    /// <param name="messageJson">The raw postMessage payload: a JSON object with <c>file</c> and <c>line</c>.</param>
    /// <param name="sourceUri">The document that posted it; only a file page in the site folder may use the bridge.</param>
    /// <param name="root">The open project root.</param>
    /// <param name="siteDir">The open site folder; the posting page must live under it.</param>
    public SiteEditorBridgeOutcome Handle(string? messageJson, string? sourceUri, string? root, string? siteDir)
    {
        JsonDocument document;
        try
        {
            // A null message becomes an empty string, which fails to parse and is refused as
            // invalid JSON instead of throwing.
            document = JsonDocument.Parse(messageJson ?? "");
        }
        catch (JsonException)
        {
            return SiteEditorBridgeOutcome.Refused("message is not valid JSON");
        }

        using (document)
        {
            JsonElement payload = document.RootElement;
            if (payload.ValueKind != JsonValueKind.Object)
                return SiteEditorBridgeOutcome.Refused("message is not an object");
            if (!payload.TryGetProperty("file", out JsonElement fileElement)
                || fileElement.ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(fileElement.GetString()))
                return SiteEditorBridgeOutcome.Refused("file is missing or not a string");
            if (!payload.TryGetProperty("line", out JsonElement lineElement)
                || lineElement.ValueKind != JsonValueKind.Number
                || !lineElement.TryGetInt32(out int line) || line < 1)
                return SiteEditorBridgeOutcome.Refused("line is missing or not a whole number >= 1");

            string file = fileElement.GetString()!;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(siteDir))
                return SiteEditorBridgeOutcome.Refused("no project root or site folder is open");
            // The poster must be the open site's file page, not a remote URL and not code.
            if (!Uri.TryCreate(sourceUri, UriKind.Absolute, out Uri? sourcePage) || !sourcePage.IsFile)
                return SiteEditorBridgeOutcome.Refused("message did not come from a file page");
            // The trailing separator stops a sibling folder sharing the prefix from matching; with
            // a site folder of C:\site, a page in C:\site2 is refused.
            string sitePrefix = Path.GetFullPath(siteDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(sourcePage.LocalPath).StartsWith(sitePrefix, StringComparison.OrdinalIgnoreCase))
                return SiteEditorBridgeOutcome.Refused("message came from outside the site folder");

            // A relative path with no traversal may only resolve inside the root.
            if (Path.IsPathRooted(file) || file[0] is '/' or '\\')
                return SiteEditorBridgeOutcome.Refused("file path is not relative");
            // Both separators are split because the page may send either; any ".." segment is
            // refused outright rather than resolved.
            foreach (string part in file.Split('/', '\\'))
            {
                if (part == "..")
                    return SiteEditorBridgeOutcome.Refused("file path contains '..'");
            }
            string rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string resolved;
            try
            {
                // Forward slashes from the page are turned into the platform separator before the
                // path is resolved.
                resolved = Path.GetFullPath(Path.Combine(root, file.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return SiteEditorBridgeOutcome.Refused("file path is not valid");
            }
            // A second, resolved check still bounds the path by the root, in case a form not
            // caught above escapes it.
            if (!resolved.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                return SiteEditorBridgeOutcome.Refused("file is outside the project root");
            // The extension is checked on the resolved path, so the name that finally opens is the
            // one tested.
            if (!string.Equals(Path.GetExtension(resolved), ".al", StringComparison.OrdinalIgnoreCase))
                return SiteEditorBridgeOutcome.Refused("file is not an .al file");
            if (!File.Exists(resolved))
                return SiteEditorBridgeOutcome.Refused("file does not exist under the project root");

            // Reached only after every check passes; the launcher receives a full path and a line
            // of at least 1.
            launcher.Open(resolved, line);
            return new SiteEditorBridgeOutcome(true, null);
        }
    }
}

/// <summary>Opens a file with the operating system's association — the real launcher behind <see cref="SiteEditorBridge"/>. The line is advisory: the OS handler decides what honouring it means.</summary>
public sealed class ShellEditorLauncher : IEditorLauncher
{
    /// <summary>
    /// The line is not passed on, so the file opens at the handler's default position.
    /// </summary>
    public void Open(string absolutePath, int line) => Process.Start(new ProcessStartInfo(absolutePath) { UseShellExecute = true });
}
