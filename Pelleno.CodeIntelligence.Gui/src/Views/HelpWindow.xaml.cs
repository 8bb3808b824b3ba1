/*
 * Shows the help dialog: clicking its hyperlink passes the link's absolute URI to
 * ShellLauncher.TryOpen, and the Close button closes the window.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// Help dialog with a link to the homepage.
/// </summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        ShellLauncher.TryOpen(this, e.Uri.AbsoluteUri, "the homepage");
        // Marking the event handled stops it routing further up the element tree once
        // ShellLauncher has the link.
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
