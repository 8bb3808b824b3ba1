using System;
using System.Windows;
using Pelleno.CodeIntelligence.Gui.Engine;
using Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// Licence dialog: licence status and sign-in on this machine.
///
/// Sign-in (enrolment): given a mailbox, the server mails a one-time code, and entering it signs
/// the machine in; a free trial can be requested the same way.
/// </summary>
public partial class LicenseDialog : Window
{
    /// <summary>How the buyer reaches sales; shown in the dialog text.</summary>
    private static string SalesEmail => "support@vendor.example";

    /// <summary>The address the server mailed a code to, when the current screen is the one-code
    /// step.</summary>
    private string? _codeSentTo;
    /// <summary>How long the trial this sign-in would start runs, when it offers one;
    /// null for a plain sign-in or for a check with no code outstanding.</summary>
    private int? _codeStartsTrialDays;

    public LicenseDialog()
    {
        InitializeComponent();
        // Set from code so the address lives in one constant.
        SalesEmailText.Text = SalesEmail; // Run.Text does not translate {} markup
        Loaded += (_, _) =>
        {
            // Status first, then the step card, so both reflect the same licence state when the
            // window appears.
            RefreshStatus();
            ShowSignInStep();
        };
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshStatus();
        ShowSignInStep(); // kept for the next attempt while the code is still valid
    }

    /// <summary>
    /// Shows at most one step card: the signed-in card when the machine is licensed, the code
    /// card when the mail is waiting for it, the mailbox card otherwise.
    /// </summary>
    private void ShowSignInStep()
    {
        // The device credential is read fresh on each call, so the cards follow sign-in or
        // sign-out made elsewhere.
        var device = EngineApi.Licence.ReadDevice();
        bool signedIn = device.SignedIn;
        // A code is waiting only while this dialog is open and this mailbox is being confirmed.
        bool enteringCode = !signedIn && _codeSentTo is not null;

        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        EnterCodePanel.Visibility = enteringCode ? Visibility.Visible : Visibility.Collapsed;
        RequestCodePanel.Visibility =
            (signedIn || enteringCode) ? Visibility.Collapsed : Visibility.Visible;

        // Only the visible card's button is the default, so Enter acts on the step being shown.
        SendCodeButton.IsDefault = RequestCodePanel.Visibility == Visibility.Visible;
        CompleteButton.IsDefault = enteringCode;

        if (signedIn)
        {
            SignedInText.Text =
                $"Signed in as {device.Email}. This machine is licensed for you personally. You will be asked to confirm this mailbox again in about 90 days.";
        }
        else if (enteringCode)
        {
            // A trial length from the code request changes the wording; a plain sign-in leaves it
            // null.
            var what = _codeStartsTrialDays is int days
                ? $"Enter it here to start your free {days}-day trial."
                : "Enter it here to finish signing in.";
            CodeSentText.Text =
                $"A code has been sent to {_codeSentTo}. It is valid for 15 minutes. {what}";
        }
        // else: leave the hint text XAML explains (the first-time mailbox screen).
    }

    private void SendCodeButton_Click(object sender, RoutedEventArgs e) => RequestCode(trial: false);

    private void StartTrialButton_Click(object sender, RoutedEventArgs e) => RequestCode(trial: true);

    /// <summary>
    /// Asks the server to mail a one-time code to the entered address -- the same code for both
    /// paths. <paramref name="trial"/> records that this request offered the free trial, so the
    /// buyer sees what they are confirming before the code arrives.
    /// </summary>
    private async void RequestCode(bool trial)
    {
        // Trimmed so an address typed with surrounding spaces is not rejected or sent with them.
        var email = EmailBox.Text.Trim();
        if (string.IsNullOrEmpty(email))
        {
            ShowActivationMessage(
                trial ? "Enter your email address first." : "Enter your work email address first.", isError: true);
            return;
        }

        // Both request buttons are disabled during the call so a second click cannot ask for
        // another code meanwhile.
        SendCodeButton.IsEnabled = false;
        StartTrialButton.IsEnabled = false;
        try
        {
            EnrolmentResultView result = await EngineApi.Licence.RequestCodeAsync(email, trial);
            if (!result.IsOk)
            {
                // The server refused or could not be reached. State is unchanged, so
                // the screen stays on the mailbox step.
                ShowActivationMessage(result.Message, isError: true);
                AppLog.Warn($"Enrolment code request refused: {result.Status} ({result.Reason ?? "no reason given"}).");
                return;
            }

            // Recording the address is what moves the dialog to the code step; it is set only
            // after the server accepted.
            _codeSentTo = email;
            _codeStartsTrialDays = result.TrialDays; // null for a plain sign-in
            HideActivationMessage();
            ShowSignInStep();
            CodeBox.Focus();
        }
        finally
        {
            // Re-enabled in finally so a thrown request does not leave the mailbox step stuck.
            SendCodeButton.IsEnabled = true;
            StartTrialButton.IsEnabled = true;
        }
    }

    private async void CompleteButton_Click(object sender, RoutedEventArgs e)
    {
        var email = _codeSentTo;
        // Guards against Enter or a click reaching the code step after the outstanding code was
        // dropped.
        if (email is not { Length: > 0 })
        {
            ShowActivationMessage("Ask for a code first.", isError: true);
            ShowSignInStep();
            return;
        }
        var code = CodeBox.Text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            ShowActivationMessage("Enter the code from your mailbox.", isError: true);
            return;
        }

        CompleteButton.IsEnabled = false;
        try
        {
            EnrolmentResultView result = await EngineApi.Licence.CompleteAsync(email, code);
            if (!result.IsOk)
            {
                ShowActivationMessage(result.Message, isError: true);
                AppLog.Warn($"Enrolment refused: {result.Status} ({result.Reason ?? "no reason given"}).");
                // These refusals end the outstanding code; ask again.
                if (result.Reason is "too_many_attempts" or "code_expired" or "no_code_outstanding" or "trial_already_used")
                {
                    // Clearing the address returns the dialog to the mailbox step; other refusals
                    // keep it so the user can retype the code.
                    _codeSentTo = null;
                    CodeBox.Clear();
                    ShowSignInStep();
                }
                return;
            }

            // Enrolled. Now fetch the licence.
            PartnerValidationView licence = await EngineApi.Licence.ValidateAsync(60);
            switch (licence.Status)
            {
                case PartnerValidationStatusView.Validated:
                    // Check is read again after validation to tell a trial licence from an issued
                    // one for the message.
                    var held = EngineApi.Licence.Check();
                    ShowActivationMessage(
                        held is not null && held.Trial
                            ? $"Signed in -- your free trial runs until {held.TermText}."
                            : "Signed in -- a licence was issued.",
                        isError: false);
                    AppLog.Info($"Signed in as {email} -- session license cached.");
                    break;
                case PartnerValidationStatusView.Offline:
                    // Enrolled, but the server could not be reached for the licence.
                    ShowActivationMessage(
                        "Signed in, but couldn't reach the licensing server -- it'll fetch a licence when you're back online.",
                        isError: false);
                    break;
                default:
                    // Say what the server refused.
                    ShowActivationMessage(DescribeLicenceRefusal(licence.RefusalReason), isError: true);
                    AppLog.Warn($"Licence refused after sign-in: {licence.RefusalReason ?? "(no reason given)"}");
                    break;
            }
            // The code is spent after any validation outcome, including a refusal, so the next
            // attempt asks for a new one.
            _codeSentTo = null;
            CodeBox.Clear();
        }
        finally
        {
            CompleteButton.IsEnabled = true;
        }
        // Runs after finally so the status and cards update once the button is usable again.
        RefreshStatus();
        ShowSignInStep();
    }

    private void UseAnotherAddressButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is stored before the mailbox check, so starting over needs no cleanup.
        _codeSentTo = null;
        CodeBox.Clear();
        HideActivationMessage();
        ShowSignInStep();
        EmailBox.Focus();
        EmailBox.SelectAll();
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the local device credential is removed; the cached licence is kept.
        if (!EngineApi.Licence.ClearDevice())
        {
            ShowActivationMessage(
                "Could not remove the stored credential -- check file permissions and try again.",
                isError: true);
            return;
        }

        AppLog.Info("Signed out on this machine -- device credential removed.");
        ShowActivationMessage(
            "Signed out. The cached licence stays until it expires.",
            isError: false);
        RefreshStatus();
        ShowSignInStep();
    }

    /// <summary>
    /// An empty or null reason gets the generic sentence rather than empty parentheses.
    /// </summary>
    private static string DescribeLicenceRefusal(string? refusalReason) => refusalReason switch
    {
        { Length: > 0 } reason => $"The licensing server declined this ({reason}). Check it, or contact your administrator.",
        _ => "The licensing server declined this. Check it, or contact your administrator."
    };

    private void ShowActivationMessage(string message, bool isError)
    {
        ActivationMessage.Text = message;
        ActivationMessage.Foreground = isError ? System.Windows.Media.Brushes.DarkRed : System.Windows.Media.Brushes.DarkGreen;
        ActivationMessage.Visibility = Visibility.Visible;
    }

    private void HideActivationMessage() => ActivationMessage.Visibility = Visibility.Collapsed;

    private void ContactLink_Click(object sender, RoutedEventArgs e)
    {
        // The contact link opens a prefilled new message.
        ShellLauncher.TryOpen(this, ContactDetails.AccessRequestMailto, "your mail client");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    public void RefreshStatus()
    {
        // One Check() answer decides what the status shows.
        var result = EngineApi.Licence.Check();
        // Only a valid result shows licensee details; every other status shows its failure text
        // and the sign-in prompt.
        if (result.IsValid)
        {
            StatusText.Text = "Valid";
            StatusText.Foreground = System.Windows.Media.Brushes.DarkGreen;
            DetailText.Text =
                $"Licensee: {result.Licensee}\n" +
                $"License ends: {result.TermText}\n" +
                $"Entitlements: {string.Join(", ", result.Entitlements)}\n" +
                $"Validates automatically while online (last validated: {DescribeLastValidation(result)}).\n" +
                $"File: {result.LicenseFilePath}";
            return;
        }

        StatusText.Text = result.Status.ToString();
        StatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
        DetailText.Text = result.FailureText + "\n\nSign in below to license Pelleno Code Intelligence on this machine.";
    }

    /// <summary>
    /// Shown in local time; no recorded validation reads "never".
    /// </summary>
    private static string DescribeLastValidation(LicenceView result) =>
        result.LastKnownGoodUtc?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "never";
}
