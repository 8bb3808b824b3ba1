namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// Connect to a network MCP endpoint: copy-paste snippets for what a user types to reach
/// the MCP server over HTTP. Pure content -- the placeholder ships literally and stays
/// visible if the user hasn't typed their own URL.
/// </summary>
internal static class ConnectNetworkBlock
{
    /// <summary>The placeholder a consumer replaces with their server's own IP/DNS name.</summary>
    public const string Placeholder = "http://<server-ip>:7341/mcp";

    /// <summary>The server key the client shows for the MCP endpoint.</summary>
    private const string ServerKey = "pelleno";

    /// <summary>One copy-paste snippet for one client, with a hint of where it goes.</summary>
    public sealed record Snippet(string ClientName, string FileHint, string Text);

    /// <summary>Whether this tool is offered at all: the "serve" entitlement is present.</summary>
    public static bool IsOffered(Func<string, bool> hasEntitlement) => hasEntitlement("serve");

    /// <summary>The URL the snippets embed: the consumer's typed value (trimmed), else the placeholder.</summary>
    public static string Url(string? typed) =>
        string.IsNullOrWhiteSpace(typed) ? Placeholder : typed.Trim();

    /// <summary>The one CLI command (Claude Code's <c>claude mcp add</c>).</summary>
    public static string ClaudeCodeCommand(string? typed) =>
        $"claude mcp add --transport http {ServerKey} {Url(typed)}";

    /// <summary>The snippets in display order: Claude Code's <c>.mcp.json</c>, then VS Code / GitHub Copilot's <c>.vscode/mcp.json</c>.</summary>
    public static IReadOnlyList<Snippet> Snippets(string? typed)
    {
        // Worked out once and embedded in both snippets, so typed values are trimmed in the same
        // way.
        var url = Url(typed);
        // Braces are doubled inside the interpolated lines; for example, Json("servers") gives
        // {"servers": {"pelleno": {"type":"http","url":...}}}. The URL is inserted without
        // JSON escaping.
        string Json(string rootKey) =>
            "{\n" +
            $"  \"{rootKey}\": {{\n" +
            $"    \"{ServerKey}\": {{ \"type\": \"http\", \"url\": \"{url}\" }}\n" +
            "  }\n}";

        // The clients differ only in the root key: Claude Code reads "mcpServers", VS Code reads
        // "servers".
        return
        [
            new Snippet("Claude Code", ".mcp.json in the project root", Json("mcpServers")),
            new Snippet("VS Code / GitHub Copilot", ".vscode/mcp.json", Json("servers")),
        ];
    }
}
