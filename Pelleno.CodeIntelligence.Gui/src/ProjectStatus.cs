using System.IO;
using Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Gui;

/// <summary>
/// What the GUI should say about the project it has open: which configuration governs
/// the next sweep, and whether the project can be swept at all. A project with a `pelleno.config.json` that cannot be read
/// gets a message of its own and sweeping stays disabled; a project that says <c>enabled: false</c> gets another; a project
/// without a readable configuration sweeps with the defaults. Saying those three things the same way was the bug this module
/// exists to fix: an unreadable config used to read as no config at all, silently.
/// </summary>
internal sealed record ProjectStatusInfo(string Headline, string Details, bool CanSweep);

/// <summary>
/// The GUI's reading of whichever project is open. Resolving it is the engine's job; turning the answer into the two lines
/// the window shows is not, so it lives here instead of inside <see cref="MainWindow"/> -- which keeps that file doing only
/// what its name says and lets the headless suite state these rules next to the rest of them.
/// </summary>
internal static class ProjectStatus
{
    /// <summary>What to show, from the resolution the startup handshake left on <see cref="AppState"/>.</summary>
    public static ProjectStatusInfo Describe()
    {
        // The GUI's .NET-side record of the open project; '' when none is open.
        string projectRoot = AppState.ProjectRoot;
        // A whitespace-only root counts as open, and only null or empty reads as no project.
        if (string.IsNullOrEmpty(projectRoot))
        {
            return new ProjectStatusInfo("No project open", "No project selected -- use File > Open Project... (Ctrl+O) to sweep one.", CanSweep: false);
        }

        string name = ProjectName(projectRoot);
        // The GUI's .NET-side record of the resolved project configuration; `null` when the project has none.
        ProjectConfigView? config = AppState.ResolvedConfig;

        // The one state that says "sweeping is off and here is why", and says it instead of sweeping with some other config.
        if (AppState.ConfigError is { } configError)
        {
            // The config error is checked before the null config on purpose, so an unreadable file
            // never reads as "no config, use defaults" even when ResolvedConfig is also null.
            return new ProjectStatusInfo(
                $"{name} -- config unreadable, sweeping disabled",
                $"Project: {projectRoot}\n" +
                $"pelleno.config.json is present but could NOT be read:\n  {configError}\n" +
                "Fix the file and reopen the project. Sweeping is disabled until then, because its settings -- including where this " +
                "project's output is stored -- are unknown.",
                CanSweep: false);
        }

        // Reached only with no config error, so null here means there is no file, not a file that
        // could not be read.
        if (config is null)
        {
            return new ProjectStatusInfo(
                $"{name} -- default settings (no pelleno.config.json)",
                $"Project: {projectRoot}\n" +
                "No pelleno.config.json found near this folder -- Sweep runs directly against the selected folder with default settings (references=withReferences, no history, no diagnostics).",
                CanSweep: true);
        }

        // An explicit enabled=false wins over every other setting the file holds, and the sweep
        // settings are not shown.
        if (!config.Enabled)
        {
            return new ProjectStatusInfo(
                $"{name} -- disabled for this project (enabled=false)",
                $"Project: {projectRoot}\n" +
                $"pelleno.config.json found ({config.ConfigPath}): enabled=false -- bc iq is DISABLED for this " +
                "project (tools-only mode). Nothing to sweep here.",
                CanSweep: false);
        }

        return new ProjectStatusInfo(
            $"{name} -- pelleno.config.json",
            $"Project: {projectRoot}\n" +
            $"pelleno.config.json found ({config.ConfigPath}):\n" +
            $"  repoRoot={config.RepoRoot}, references={config.Sweep.References}, history={config.Sweep.History}, " +
            $"diagnostics={config.Sweep.Diagnostics}, buildSite={config.Sweep.BuildSite}, retentionDays={config.Sweep.RetentionDays}",
            CanSweep: true);
    }

    /// <summary>The folder's own name, for the title bar; `projectRoot` itself when it is a drive root.</summary>
    public static string ProjectName(string projectRoot)
    {
        // Trailing separators are trimmed first, otherwise GetFileName returns "" for "C:\proj\".
        // A drive root such as "C:\" still trims to "C:" and yields "", so the whole root is
        // shown.
        string name = Path.GetFileName(projectRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Length > 0 ? name : projectRoot;
    }
}
