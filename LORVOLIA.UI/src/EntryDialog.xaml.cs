/*
 * Collects registration details in a dialog. When the primary button is clicked, it checks the
 * name, email and phone boxes in that order. At the first failure it cancels the close and shows a
 * status message. If all three pass, it holds the close open with a deferral while the view model
 * submits a LogKind built from the trimmed values. A null result or any exception keeps the dialog
 * open with an error message.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

public sealed partial class EntryDialog : ContentDialog
{
    private readonly SettingsViewModel vm;

    public EntryDialog(SettingsViewModel viewModel)
    {
        vm = viewModel;
        InitializeComponent();
    }

    static Regex EmailRegex { get; } = new Regex("^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$", RegexOptions.Compiled);

    private async void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        await TaskRunner.Track(ResourceStrings.Get(1061366666), () => ValidateAndSubmitAsync(args));
    }

    private async Task ValidateAndSubmitAsync(ContentDialogButtonClickEventArgs args)
    {
        StatusInfoBar.IsOpen = false;
        // Null text becomes an empty string, so the checks below only need to test for emptiness.
        var nameValue = NameBox.Text?.Trim() ?? string.Empty;
        var emailValue = EmailBox.Text?.Trim() ?? string.Empty;
        var phoneValue = PhoneBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(nameValue))
        {
            args.Cancel = true;
            ShowStatus("Name is required.");
            return;
        }

        if (string.IsNullOrWhiteSpace(emailValue) || !EmailRegex.IsMatch(emailValue))
        {
            args.Cancel = true;
            ShowStatus("Email is required.");
            return;
        }

        if (string.IsNullOrWhiteSpace(phoneValue))
        {
            args.Cancel = true;
            ShowStatus("Phone is required.");
            return;
        }

        // The deferral stops the dialog from closing during the await, so args.Cancel set
        // afterwards still applies. The finally block completes it on every path, so the dialog is
        // never left pending.
        var handle = args.GetDeferral();
        try
        {
            try
            {
                // Employment is optional: whitespace-only text is sent as null, and anything else
                // is trimmed.
                var submission = new LogKind(nameValue, emailValue, phoneValue, string.IsNullOrWhiteSpace(EmploymentBox.Text) ? null : EmploymentBox.Text.Trim());
                var requestCode = await vm.SubmitRegistrationAsync(submission);
                if (requestCode is null)
                {
                    args.Cancel = true;
                    ShowStatus("Failed to send your request. " + vm.StatusMessage);
                }
            }
            catch (Exception ex)
            {
                args.Cancel = true;
                TaskRunner.Track(ResourceStrings.Get(1061366666), ex);
                ShowStatus("Failed to send your request. " + ex.Message);
            }
        }
        finally
        {
            handle.Complete();
        }
    }
}
