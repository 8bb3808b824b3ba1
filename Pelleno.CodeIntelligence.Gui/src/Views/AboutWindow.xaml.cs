/*
 * Fills the About dialog's version, homepage and email fields from the executing assembly and
 * ContactDetails, and hands clicked links to ShellLauncher.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace Pelleno.CodeIntelligence.Gui.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Version version = Assembly.GetExecutingAssembly().GetName().Version!;
        VersionText.Text = "Version " + VersionDisplay.ThreePart(version);
        HomepageLink.NavigateUri = new Uri(ContactDetails.Homepage);
        // Only the homepage's host is displayed, while the link keeps the full address.
        HomepageText.Text = new Uri(ContactDetails.Homepage).Host;
        EmailLink.NavigateUri = new Uri("mailto:" + ContactDetails.Email);
        EmailText.Text = ContactDetails.Email;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // A mailto link gets a different description from the homepage link.
        string what = e.Uri.Scheme == "mailto" ? "your email client" : "the homepage";
        ShellLauncher.TryOpen(this, e.Uri.AbsoluteUri, what);
        // Stops the navigation request from bubbling further.
        e.Handled = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
