using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Pelleno.CodeIntelligence.Gui.Engine;
using EngineViews = Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// The machine-specific pieces you paste into your own MCP client config: the path to this
/// build's CLI and the project you have open, one snippet per client.
/// </summary>
public partial class McpSetupWindow : Window
{
    public McpSetupWindow()
    {
        InitializeComponent();
        Populate();
    }

    private void Populate()
    {
        var projectRoot = AppState.ProjectRoot;
        // Without a project there is nothing to build snippets from, so this returns before the
        // engine is asked anything and the snippet panel stays empty.
        if (string.IsNullOrEmpty(projectRoot))
        {
            ProjectText.Text = "No project is open.";
            StatusText.Text = "Open a project (File > Open Project) to get its connection settings.";
            return;
        }

        // Clears the inlines first so the bold label and the path are the only content of this
        // text block.
        ProjectText.Inlines.Clear();
        ProjectText.Inlines.Add(new Run("Project: ") { FontWeight = FontWeights.Bold });
        ProjectText.Inlines.Add(new Run(projectRoot));

        // A setting that was never saved (null) counts as enabled, so only an explicit false shows
        // the disabled warning.
        var mcpEnabled = EngineApi.Settings.Load().McpEnabled ?? true;
        var hasSweep = AppState.LastRegistersRoot != null;
        if (!mcpEnabled)
        {
            // The snippets below still render in full, so they are ready once the server is turned on.
            StatusText.Text = "The MCP server is currently DISABLED. Turn it on in Tools > Options, or your client's tool calls will fail.";
            StatusText.Foreground = Brushes.DarkRed;
            StatusBorder.BorderBrush = Brushes.DarkRed;
        }
        else if (!hasSweep)
        {
            StatusText.Text = "MCP is enabled, but this project has no sweep yet. Run one (Tools > Sweep, F5) -- the server only serves what a sweep already produced.";
            StatusText.Foreground = Brushes.DarkGoldenrod;
        }
        else
        {
            StatusText.Text = "MCP is enabled and this project has a sweep. Ready to connect.";
            StatusText.Foreground = Brushes.DarkGreen;
        }

        // Which apps the sweep withholds, filled in once the engine answers.
        if (hasSweep && AppState.LastRegistersRoot is { } registersRoot)
        {
            // The placeholder is added now, before the snippets, so the withholding lines appear
            // above them whenever the engine answers, not at the end of the panel.
            var withholdingBox = new StackPanel();
            SnippetPanel.Children.Add(withholdingBox);
            // Not awaited, so the window opens without waiting for the engine. Read failures are
            // caught inside FillWithholdingAsync and shown as a line, not lost.
            _ = FillWithholdingAsync(withholdingBox, registersRoot, projectRoot);
        }

        // An empty result means the snippets Build produces fall back to the bare command name,
        // which this note explains.
        if (string.IsNullOrEmpty(EngineApi.McpSetup.TryResolveCliPath()))
        {
            SnippetPanel.Children.Add(new TextBlock
            {
                Text = "Note: couldn't locate cci.exe next to this application, so the snippets below use the bare command name. That only works if it is on your PATH -- otherwise replace \"command\" with the full path to cci.exe.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DarkRed,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }

        // ExternalRegistersRoot is passed through with the project root, so each client's snippet
        // reflects it as well.
        foreach (var cfg in EngineApi.McpSetup.Build(projectRoot, AppState.ExternalRegistersRoot))
            SnippetPanel.Children.Add(BuildSnippet(cfg));

        // Only shown when the licence covers connecting to a server on the network.
        if (ConnectNetworkBlock.IsOffered(EngineApi.Licence.HasEntitlement))
            SnippetPanel.Children.Add(BuildNetworkBlock());
    }

    /// <summary>
    /// The "Connect to a server on your network" block: every client's snippet, driven by one
    /// address box instead of this project's own server -- see <see cref="ConnectNetworkBlock"/>.
    /// </summary>
    private static UIElement BuildNetworkBlock()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = "Connect to a server on your network",
            FontWeight = FontWeights.Bold,
            FontSize = 16,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "If a teammate runs `cci serve` for the team, point your client at its address instead: no local server and no sign-in on your machine. If you address the server by name rather than by IP, it must be started with --hostname <that name>.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 4, 0, 6),
        });
        panel.Children.Add(new TextBlock { Text = "Server address (default http://<server-ip>:7341/mcp)" });

        var address = new TextBox
        {
            Margin = new Thickness(0, 2, 0, 0),
            ToolTip = "http://<server-ip>:7341/mcp",
        };
        panel.Children.Add(address);

        var snippets = new StackPanel();
        panel.Children.Add(snippets);

        // Rebuilt from scratch on every change of the address.
        void rebuild()
        {
            // Clearing first is what keeps one set of snippets per address. Without it every
            // keystroke would append another full set.
            snippets.Children.Clear();
            // Snippets get the raw box text, empty or partly typed, so ConnectNetworkBlock must
            // cope with any string.
            foreach (var snippet in ConnectNetworkBlock.Snippets(address.Text))
                snippets.Children.Add(BuildTextSnippet(snippet.ClientName, snippet.FileHint, snippet.Text));
            // Claude Code is set up with a single terminal command rather than a config file.
            snippets.Children.Add(BuildTextSnippet(
                "Claude Code, from a terminal", "run once",
                ConnectNetworkBlock.ClaudeCodeCommand(address.Text)));
        }

        // Handler first, then one direct call, so the block shows snippets for the empty address
        // before anything is typed.
        address.TextChanged += (_, _) => rebuild();
        rebuild();
        return panel;
    }

    /// <summary>
    /// A title, a hint, a read-only box and a Copy button -- `BuildSnippet` without
    /// its "Open folder" button, for snippets that aren't a file in a known folder.
    /// </summary>
    private static UIElement BuildTextSnippet(string title, string hint, string text)
    {
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            BorderThickness = new Thickness(1),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var copyButton = new Button
        {
            Content = "Copy",
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 6, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        copyButton.Click += (_, _) =>
        {
            // Clipboard failures are dropped silently here. There is no status label in this
            // layout to report them.
            try { Clipboard.SetText(text); }
            catch (System.Runtime.InteropServices.ExternalException) { /* Clipboard busy. */ }
        };

        return new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 12, 0, 2) },
                new TextBlock { Text = hint, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 6) },
                box,
                copyButton,
            },
        };
    }

    private static async Task FillWithholdingAsync(StackPanel panel, string registersRoot, string projectRoot)
    {
        // The engine's own lines, rendered as they come.
        EngineViews.WithholdingLinesView lines;
        try
        {
            // The await resumes on the WPF dispatcher, which is what makes it valid to add
            // children to the panel afterwards.
            lines = await EngineApi.McpSetup.WithholdingAsync(registersRoot, projectRoot);
        }
        catch (Exception ex)
        {
            // Any failure becomes a single error line with IsError set, so the loop below renders
            // it in dark red, like an engine-reported error.
            lines = new EngineViews.WithholdingLinesView(new[] { $"Which apps are withheld could not be read from the sweep: {ex.Message}" }, true);
        }

        foreach (var line in lines.Lines)
        {
            panel.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                Foreground = lines.IsError ? Brushes.DarkRed : Brushes.DimGray,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
    }

    private UIElement BuildSnippet(EngineViews.McpClientConfigView cfg)
    {
        var title = new TextBlock { Text = cfg.ClientName, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 12, 0, 2) };
        var hint = new TextBlock { Text = $"Create this file:  {cfg.FullPath}", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 6) };

        // Read-only so it can be selected and copied, with a button for one-click copying.
        var box = new TextBox
        {
            Text = cfg.Json,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            BorderThickness = new Thickness(1),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var copyButton = new Button
        {
            Content = "Copy",
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 6, 6, 0),
        };
        // This one label reports the result of both buttons, so a later click overwrites the
        // earlier message.
        var copiedText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 0), Foreground = Brushes.DarkGreen };
        copyButton.Click += (_, _) =>
        {
            try
            {
                // Copies cfg.Json, the same text the box shows. ExternalException is what WPF
                // raises when another process holds the clipboard.
                Clipboard.SetText(cfg.Json);
                copiedText.Text = "Copied.";
                // An earlier failure may have left the label red.
                copiedText.Foreground = Brushes.DarkGreen;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                copiedText.Text = "Couldn't reach the clipboard -- select the text above and copy manually.";
                copiedText.Foreground = Brushes.DarkRed;
            }
        };

        // Opens the folder the config file belongs in.
        var openFolderButton = new Button
        {
            Content = "Open folder",
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 6, 6, 0),
        };
        openFolderButton.Click += (_, _) =>
        {
            // If the client's own folder can be opened, no fallback is needed.
            if (TryOpenFolder(cfg.FileDirectory))
                return;

            // The client's folder may not exist yet -- fall back to its parent.
            var parent = Directory.GetParent(cfg.FileDirectory)?.FullName;
            // Directory.GetParent returns null for a root path. The empty string then goes to
            // FolderFor rather than crashing, and a false result from either try leaves the error
            // message.
            if (!TryOpenFolder(parent ?? string.Empty))
            {
                copiedText.Text = "Couldn't open that folder.";
                copiedText.Foreground = Brushes.DarkRed;
            }
        };

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
        buttonRow.Children.Add(copyButton);
        buttonRow.Children.Add(openFolderButton);
        buttonRow.Children.Add(copiedText);

        return new StackPanel
        {
            Children =
            {
                title,
                hint,
                box,
                buttonRow,
            },
        };
    }

    /// <summary>Opens <paramref name="path"/> in the shell; false if it didn't launch.</summary>
    private static bool TryOpenFolder(string path)
    {
        try
        {
            // FolderFor returning null means there is nothing to open, reported as false rather
            // than thrown.
            var folder = EngineApi.McpSetup.FolderFor(path);
            if (folder == null)
                return false;
            // UseShellExecute must be true for a folder path to open in the shell. Without it,
            // .NET tries to run the path as an executable.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
