/*
 * Builds the start tab: one button per entry in the fixed Tools table, plus a list of recent
 * project folders read from settings. It acts on no click itself. Instead it raises
 * OpenProjectRequested, RecentProjectRequested with the folder path, or ToolRequested with the
 * tool's key. Refresh ties the view to AppState. It runs on construction, each time the view
 * becomes visible, and on AppState.Changed while loaded. It enables the tool buttons and colours
 * their names only when a project root is set, and rebuilds the recent list every time.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// The start surface:
///
/// 1. <b>Open Project</b> plus the recently-opened projects that still exist on disk.
/// 2. The project's tool buttons, enabled once a project is open.
/// </summary>
public partial class StartView : UserControl
{
    /// <summary>
    /// LinkBrush colours tool and project names that can be clicked; MutedBrush takes over the tool
    /// names while no project is open.
    /// </summary>
    private static readonly SolidColorBrush LinkBrush = new(Color.FromRgb(0x14, 0x5F, 0xD5));
    private static readonly SolidColorBrush MutedBrush = new(Color.FromRgb(0x66, 0x77, 0x88));

    public event Action? OpenProjectRequested;

    public event Action<string>? RecentProjectRequested;

    public event Action<string>? ToolRequested;

    /// <summary>
    /// The name Run of each tool button, in Tools order, kept so Refresh can recolour names without
    /// digging through each button's content tree.
    /// </summary>
    private readonly List<Run> _toolNames = new();

    /// <summary>
    /// Key is what ToolRequested carries; Name and Description are shown. Shortcut is only
    /// displayed beside the name, and nothing in this view binds it to a key.
    /// </summary>
    private static readonly (string Key, string Name, string Shortcut, string Description)[] Tools =
    {
        ("Sweep", "Sweep", "F5", "Analyse the project and (re)build its report site."),
        ("SweepStaleness", "Staleness Check", "F6", "Ask whether the last sweep still matches the source on disk."),
        ("CompileDiagnostics", "Compile Diagnostics", "F7", "Run a full compile pass and list every error and warning."),
        ("ExtractMicrosoftSource", "Extract Microsoft Source", "F8", "Unpack dependency app source so a sweep can read the code, not just the symbols."),
        ("AnalysisTasks", "Analysis Tasks", "F9", "Stage task.json load lists for an AI session to follow."),
        ("BcSetup", "BC Setup", "Ctrl+F10", "Write bc-setup.json: the BC version and country, checked against the symbol feed, and the Extension Management export."),
    };

    public StartView()
    {
        InitializeComponent();
        // The buttons and _toolNames must exist before any Refresh, which enables the one and
        // recolours the other.
        BuildToolButtons();

        // Every switch to this tab re-evaluates what the designer can do.
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                Refresh();
            }
        };
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription if Loaded fires again without an
            // Unloaded in between.
            AppState.Changed -= Refresh;
            AppState.Changed += Refresh;
        };
        // Once off the visual tree, the view stops refreshing on state changes.
        Unloaded += (_, _) => AppState.Changed -= Refresh;
        // Sets the initial state before the first Loaded or visibility change arrives.
        Refresh();
    }

    private void Refresh()
    {
        bool hasProject = AppState.ProjectRoot is not null;

        // The hint shows only while no project is open.
        ToolsHint.Visibility = hasProject ? Visibility.Collapsed : Visibility.Visible;
        foreach (var button in ToolButtons.Children.OfType<Button>())
        {
            button.IsEnabled = hasProject;
        }
        foreach (var name in _toolNames)
        {
            name.Foreground = hasProject ? LinkBrush : MutedBrush;
        }

        BuildRecentList();
    }

    private void BuildToolButtons()
    {
        foreach (var (key, name, shortcut, description) in Tools)
        {
            var title = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
            var titleName = new Run(name) { FontWeight = FontWeights.SemiBold, Foreground = LinkBrush };
            _toolNames.Add(titleName);
            title.Inlines.Add(titleName);
            title.Inlines.Add(new Run("   " + shortcut)
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x98, 0xA6, 0xB3)),
                FontSize = 11,
            });

            var content = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
            content.Children.Add(title);
            content.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x77, 0x88)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 2, 0, 0),
            });

            var button = new Button
            {
                Content = content,
                Tag = key,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
            };
            // The deconstructed key is a fresh variable per iteration, so each button raises its
            // own tool's key.
            button.Click += (_, _) => ToolRequested?.Invoke(key);
            ToolButtons.Children.Add(button);
        }
    }

    private void BuildRecentList()
    {
        // A null RecentProjects list counts as empty. The existence filter runs before Take, so
        // missing folders use up no slots. With a limit of 5 and the second of six stored paths
        // gone, the first, third, fourth, fifth and sixth are shown.
        var recent = (EngineApi.Settings.Load().RecentProjects ?? Array.Empty<string>())
            .Where(Directory.Exists)
            .Take(EngineApi.Settings.MaxRecentProjects)
            .ToList();

        // The whole section is hidden when none of the stored folders still exists.
        RecentSection.Visibility = recent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The list is rebuilt from scratch on every Refresh, so a folder deleted since the last
        // one drops out.
        RecentList.Items.Clear();

        foreach (var path in recent)
        {
            var content = new StackPanel { Margin = new Thickness(8, 5, 8, 5) };
            content.Children.Add(new TextBlock
            {
                Text = ProjectStatus.ProjectName(path),
                FontWeight = FontWeights.SemiBold,
                Foreground = LinkBrush,
            });
            content.Children.Add(new TextBlock
            {
                Text = path,
                Foreground = new SolidColorBrush(Color.FromRgb(0x98, 0xA6, 0xB3)),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            // The ToolTip carries the full path, since the path line may be cut short with an
            // ellipsis.
            var button = new Button
            {
                Content = content,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = path,
            };
            button.Click += (_, _) => RecentProjectRequested?.Invoke(path);
            RecentList.Items.Add(button);
        }
    }

    /// <summary>
    /// Opening is left to whoever subscribes; with no subscriber the click does nothing.
    /// </summary>
    private void OpenProject_Click(object sender, RoutedEventArgs e)
        => OpenProjectRequested?.Invoke();
}
