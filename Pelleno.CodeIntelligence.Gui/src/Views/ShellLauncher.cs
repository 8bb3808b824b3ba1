using System.Diagnostics;
using System.Windows;
namespace Pelleno.CodeIntelligence.Gui.Views;
/// <summary>
/// Opens a URL, folder, or file with the operating system's own handler. A failure is logged
/// and shown to the user together with the target, so it can be opened by hand.
/// </summary>
internal static class ShellLauncher
{
    /// <summary>
    /// Every failure is caught here, so callers never see an exception from the shell.
    /// </summary>
    public static void TryOpen(Window owner, string target, string whatFailedToOpen)
    {
        try
        {
            // UseShellExecute hands the target to the system's file or URL association rather than
            // running it as a program.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not open " + whatFailedToOpen + ": " + ex.Message);
            MessageBox.Show(owner,
                "Could not open " + whatFailedToOpen + " automatically.\n\n" + target,
                "Pelleno Code Intelligence",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
