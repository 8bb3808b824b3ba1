using System.Windows;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// The GUI's one licence gate point: the denial text comes from the application
/// service, and these two methods are the only places in the GUI that decide a feature may run.
/// </summary>
internal static class LicenseGateUi
{
    /// <summary>
    /// True when the licence allows running; otherwise the denial text is logged and shown
    /// in a dialog, and false is returned.
    /// </summary>
    public static bool EnsureLicensed(DependencyObject owner)
    {
        // Ensure decides allow or deny; this method only reports a denial.
        LicenceEnsureView r = EngineApi.Licence.Ensure();
        if (r.Allowed) return true;

        // A denial with no log text still writes an empty error entry before the dialog.
        AppLog.Error(r.DenialLog ?? "");
        // The dialog is parented to the window holding owner, so it stays over that window.
        MessageBox.Show(Window.GetWindow(owner), r.DenialDialog, "License required",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// EnsureLicensed plus the entitlement that capability needs. A composite
    /// feature asks once per capability it uses.
    /// </summary>
    public static bool EnsureEntitled(DependencyObject owner, string entitlement, string capability)
    {
        // The general licence check runs first; entitlement is asked only on a licence that
        // already allows running.
        if (!EnsureLicensed(owner)) return false;
        if (EngineApi.Licence.HasEntitlement(entitlement)) return true;

        // The dialog explains what is missing; the log gets a single line with no licence-file path.
        var message = NotIncludedMessage(capability);
        // The log line names only the capability, keeping the dialog's longer guidance out of the
        // log.
        AppLog.Error("Refused: " + capability + " is not covered by this licence.");
        MessageBox.Show(Window.GetWindow(owner), message, "Not included in this licence",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>The not-included dialog text for a capability.</summary>
    internal static string NotIncludedMessage(string capability) =>
        "This licence does not include " + capability + "." + System.Environment.NewLine + System.Environment.NewLine
        + "A partner licence carries it. If this IS a partner licence, it was issued before this capability was gated -- use Help > Licence and refresh while online, then try again.";
}
