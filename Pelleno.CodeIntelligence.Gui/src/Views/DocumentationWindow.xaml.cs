using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// A tabbed window over a handful of longer-form docs bundled into the app itself.
/// </summary>
/// <remarks>
/// Each topic is read from an embedded Markdown resource and shown as read-only text,
/// so the viewer works offline.
/// </remarks>
public partial class DocumentationWindow : Window
{
    /// <summary>
    /// Each bundled topic: its resource key and the title of its tab.
    /// </summary>
    internal static readonly (string Key, string Title)[] Topics =
    [
        ("ci", "CI / pipelines"),
        ("mcp", "MCP server"),
        ("analysis-tasks", "Analysis tasks"),
    ];

    public DocumentationWindow()
    {
        InitializeComponent();

        // Tabs follow the order of Topics; a missing resource throws here and stops the window
        // from opening.
        foreach (var (key, title) in Topics)
        {
            var viewer = new TextBox
            {
                Text = GetDocText(key),
                IsReadOnly = true,
                IsReadOnlyCaretVisible = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8),
            };

            TopicTabs.Items.Add(new TabItem { Header = title, Content = viewer });
        }
    }

    /// <summary>
    /// The bundled Markdown for <paramref name="key"/>, read from its embedded resource.
    /// </summary>
    internal static string GetDocText(string key)
    {
        // Only keys listed in Topics can be read, so an unknown key fails with ArgumentException
        // before any resource lookup.
        if (Array.FindIndex(Topics, t => t.Key == key) < 0)
        {
            throw new ArgumentException($"Unknown docs topic: {key}", nameof(key));
        }

        // The resource name is built from the assembly name plus Docs.{key}.md, so each file must
        // be embedded under exactly that name.
        var resourceName = $"{typeof(DocumentationWindow).Assembly.GetName().Name}.Docs.{key}.md";
        using var stream = typeof(DocumentationWindow).Assembly.GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException($"Embedded docs resource not found: {resourceName}");
        // Read as UTF-8 whatever the platform default encoding is.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
