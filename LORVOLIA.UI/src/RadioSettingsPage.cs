/*
 * Lets the user manage radio groups and their radios through modal dialogs, writing edits straight
 * into the group's configuration list and the page's view-model objects before calling
 * ViewModel.SaveAsync. Add, edit-radio and edit-group share one loop: show the dialog, copy its
 * values into memory, save, and on failure show the error inside the same dialog and show it
 * again. If the user cancels after at least one failed save, ReloadAsync runs so the unsaved
 * in-memory changes are replaced. Deletes need a confirmation dialog first, and button handlers
 * pass each action with a label to TryPerformCommandAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

/// <summary>
/// Settings page for radio groups and their radios.
/// </summary>
public sealed partial class RadioSettingsPage : Microsoft.UI.Xaml.Controls.Page
{
    private bool _loaded;
    /// <summary>
    /// Resolved once in the constructor and kept for the page's lifetime.
    /// </summary>
    private readonly ErrorTextFormatter _errorTextFormatter;

    public RadioSettingsPage()
    {
        InitializeComponent();
        // GetRequiredService throws when no ErrorTextFormatter is registered, so the page cannot
        // be constructed without one.
        _errorTextFormatter = AppServices.GetServiceProvider().GetRequiredService<ErrorTextFormatter>();
        // Handlers are attached in the constructor, so loading runs on every Loaded event, not
        // just the first.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Must be async void to match the event signature; the load goes through TaskRunner.RunAsync
    /// under a descriptive label.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        await TaskRunner.RunAsync("Load radio settings", ViewModel.LoadAsync);
    }

    /// <summary>
    /// Called only after a failed save is followed by a cancel, to replace edits that were applied
    /// in memory but never persisted.
    /// </summary>
    private async Task ReloadAsync()
    {
        await ViewModel.ReloadAsync();
    }

    private async Task EditGroupAsync()
    {
        // The group object is changed in place, so a failed save leaves the dialog's values on it;
        // that is why cancel after failure reloads.
        var group = ViewModel.SelectedGroup;
        if (group == null)
        {
            return;
        }
        var profiles = AppServices.GetServiceProvider().GetRequiredService<CatClient>().GetBridgeProfiles();
        // Created once, outside the loop, so the values the user typed are still there when the
        // dialog is shown again after a failed save.
        var dialog = new BridgeSettingsDialog(group, profiles) { XamlRoot = XamlRoot, RequestedTheme = AppServices.GetThemeSettings().GetTheme() };
        var saveFailed = false;
        while (true)
        {
            // Any result other than Primary, such as cancel or close, ends the edit.
            if (await DialogGate.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                if (saveFailed)
                {
                    await ReloadAsync();
                }
                return;
            }
            group.Name = dialog.GroupName;
            group.ControlPort = dialog.GetControlPort();
            group.AutoStart = dialog.GetAutoStart();
            group.ShutdownPolicy = dialog.GetShutdownPolicy();
            group.BridgeProfile = dialog.BridgeProfile;
            group.TcpPort = dialog.GetTcpPort();
            group.AutoRadioPower = dialog.GetAutoRadioPower();
            group.AutoReconnect = dialog.GetAutoReconnect();
            group.ReconnectIntervalSeconds = dialog.GetReconnectIntervalSeconds();
            group.TxInterlock = dialog.GetTxInterlock();
            group.AuthenticationEnabled = dialog.GetAuthenticationEnabled();
            group.AuthenticationPassword = dialog.AuthenticationPassword;
            ApplyGroupHandbooks(group, dialog.SelectedHandbooks);
            // On success the loop ends; on failure the same dialog is shown again with the error.
            if (await ViewModel.SaveAsync())
            {
                return;
            }

            saveFailed = true;
            // Falls back to a fixed message when the view model gives no error text.
            dialog.ShowError(ViewModel.LastSaveError ?? "Unable to save group.");
        }
    }

    private async Task DeleteGroupAsync()
    {
        var group = ViewModel.SelectedGroup;
        // Also checks the command's CanExecute, so this path uses the same guard as the delete
        // command.
        if (group == null || !ViewModel.DeleteGroupCommand.CanExecute(null))
        {
            return;
        }
        var result = await DialogGate.ShowAsync(CreateConfirmDialog("Delete radio group", $"Delete group '{group.Name}' and its radios?"));
        if (result == ContentDialogResult.Primary)
        {
            await ViewModel.DeleteGroupAsync();
        }
    }

    private async Task AddRadioAsync()
    {
        if (ViewModel.SelectedGroup == null)
        {
            return;
        }
        var client = AppServices.GetServiceProvider().GetRequiredService<CatClient>();
        // Both queries are deferred LINQ, so they are run when the dialog enumerates them, against
        // the group's Radios at that moment.
        var names = ViewModel.SelectedGroup.Radios.Select(r => r.Name);
        var enabledNames = ViewModel.SelectedGroup.Radios.Where(r => r.Enabled).Select(r => r.Name);
        var dialog = new RadioConfigDialog(client, ViewModel.AvailableHandbooks, names, enabledNames, ViewModel.SelectedGroup.Id) { XamlRoot = XamlRoot, RequestedTheme = AppServices.GetThemeSettings().GetTheme() };
        // Hold the entries added by the previous attempt so a retry can take them back out.
        RadioSettingsViewModel vm = null;
        RadioConfiguration configuration = null;
        var saveFailed = false;
        while (true)
        {
            if (await DialogGate.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                if (saveFailed)
                {
                    await ReloadAsync();
                }
                return;
            }

            // On a retry, the earlier attempt's entries are removed first; for example, two failed
            // saves and then a success leave exactly one new radio in each list, not three.
            if (vm != null)
            {
                ViewModel.Radios.Remove(vm);
            }
            if (configuration != null)
            {
                ViewModel.SelectedGroup.Radios.Remove(configuration);
            }
            // A fresh configuration is built from the dialog on every attempt, so each retry
            // reflects the user's latest edits.
            configuration = dialog.CreateConfiguration();
            vm = new RadioSettingsViewModel(configuration);
            // Added to both the page's Radios collection and the group's configuration list, which
            // must stay paired.
            ViewModel.Radios.Add(vm);
            ViewModel.SelectedGroup.Radios.Add(configuration);
            if (await ViewModel.SaveAsync())
            {
                return;
            }

            saveFailed = true;
            dialog.ShowError(ViewModel.LastSaveError ?? "Unable to persist radio.");
        }
    }

    private async Task EditRadioAsync()
    {
        var radio = ViewModel.SelectedRadio;
        var group = ViewModel.SelectedGroup;
        if (radio == null || group == null)
        {
            return;
        }
        // The dialog edits a new RadioConfiguration copied from the view model, not the view model
        // itself.
        var configuration = new RadioConfiguration
        {
            Id = radio.Id,
            Name = radio.Name,
            Handbook = radio.Handbook,
            Enabled = radio.Enabled,
            ExposedAsTcp = radio.ExposedAsTcp,
            ReceiveSignal = radio.ReceiveSignal,
            AudioEnabled = radio.AudioEnabled,
            AudioCaptureDeviceId = radio.AudioCaptureDeviceId,
            AudioCaptureDeviceName = radio.AudioCaptureDeviceName,
            AudioCaptureDeviceHardwareId = radio.AudioCaptureDeviceHardwareId,
            AudioCaptureDeviceLocation = radio.AudioCaptureDeviceLocation,
            AudioRenderDeviceId = radio.AudioRenderDeviceId,
            AudioRenderDeviceName = radio.AudioRenderDeviceName,
            AudioRenderDeviceHardwareId = radio.AudioRenderDeviceHardwareId,
            AudioRenderDeviceLocation = radio.AudioRenderDeviceLocation,
            Connection = radio.Connection,
            FrequencyOffset = radio.FrequencyOffset,
            Reconnect = radio.Reconnect,
            Follow = radio.ToFollowConfiguration()
        };
        var client = AppServices.GetServiceProvider().GetRequiredService<CatClient>();
        // Passes the names of the group's other radios, matched by Id, so this radio's own name is
        // not among them.
        var dialog = new RadioConfigDialog(client, ViewModel.AvailableHandbooks, configuration, group.Radios.Where(r => r.Id != radio.Id).Select(r => r.Name), group.Id) { XamlRoot = XamlRoot, RequestedTheme = AppServices.GetThemeSettings().GetTheme() };
        var saveFailed = false;
        while (true)
        {
            if (await DialogGate.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                if (saveFailed)
                {
                    await ReloadAsync();
                }
                return;
            }

            var updated = dialog.CreateConfiguration();
            var radios = group.Radios;
            // Ids are compared case-insensitively; if no entry matches, the updated configuration
            // is appended instead of replacing one.
            var index = radios.FindIndex(r => string.Equals(r.Id, updated.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                radios[index] = updated;
            }
            else
            {
                radios.Add(updated);
            }
            // Keep the existing ViewModel instance alive so selection, command state
            // and the checkbox handler behaviour are not replaced by a UI refresh.
            radio.Name = updated.Name;
            radio.Handbook = updated.Handbook;
            radio.Enabled = updated.Enabled;
            radio.ExposedAsTcp = updated.ExposedAsTcp;
            radio.ReceiveSignal = updated.ReceiveSignal;
            radio.AudioEnabled = updated.AudioEnabled;
            radio.AudioCaptureDeviceId = updated.AudioCaptureDeviceId;
            radio.AudioCaptureDeviceName = updated.AudioCaptureDeviceName;
            radio.AudioCaptureDeviceHardwareId = updated.AudioCaptureDeviceHardwareId;
            radio.AudioCaptureDeviceLocation = updated.AudioCaptureDeviceLocation;
            radio.AudioRenderDeviceId = updated.AudioRenderDeviceId;
            radio.AudioRenderDeviceName = updated.AudioRenderDeviceName;
            radio.AudioRenderDeviceHardwareId = updated.AudioRenderDeviceHardwareId;
            radio.AudioRenderDeviceLocation = updated.AudioRenderDeviceLocation;
            radio.Connection = updated.Connection;
            radio.FrequencyOffset = updated.FrequencyOffset;
            radio.Reconnect = updated.Reconnect;
            // The connection type changes only when the new Connection is non-null; otherwise the
            // previous type is kept.
            radio.ConnectionType = updated.Connection?.Type ?? radio.ConnectionType;
            var updatedFollow = updated.Follow;
            // A null Follow means following is off: the leading radio is cleared, and
            // FrequencyBasis keeps its old value.
            if (updatedFollow != null)
            {
                radio.FollowEnabled = true;
                radio.LeadingRadioId = updatedFollow.LeadingRadioId;
                radio.FrequencyBasis = updatedFollow.FrequencyBasis;
            }
            else
            {
                radio.FollowEnabled = false;
                radio.LeadingRadioId = string.Empty;
            }

            // The view-model fields above stay changed even if this save fails; a later cancel
            // triggers ReloadAsync to undo them.
            if (await ViewModel.SaveAsync())
            {
                return;
            }

            saveFailed = true;
            dialog.ShowError(ViewModel.LastSaveError ?? "Unable to save radio.");
        }
    }

    private async Task DeleteRadioAsync()
    {
        var radio = ViewModel.SelectedRadio;
        if (radio == null || !ViewModel.DeleteRadioCommand.CanExecute(null))
        {
            return;
        }
        // Deletion goes ahead only when the user picks the primary button of the confirmation
        // dialog.
        var result = await DialogGate.ShowAsync(CreateConfirmDialog("Delete radio", $"Delete radio '{radio.Name}'?"));
        if (result == ContentDialogResult.Primary)
        {
            await ViewModel.DeleteRadioAsync();
        }
    }

    /// <summary>
    /// The combo box works as a one-shot action picker, not as a stored selection.
    /// </summary>
    private async void SessionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var session = SessionComboBox.SelectedItem as SessionInfo;
        // Setting SelectedItem to null below raises this handler again; this check makes that
        // second call do nothing.
        if (session == null)
        {
            return;
        }
        await TryPerformCommandAsync("Apply session", () => ApplySessionAsync(session));
        // Clearing the selection lets the same session be picked again later.
        SessionComboBox.SelectedItem = null;
    }

    /// <summary>
    /// Each button handler is async void and hands its work, with a label, to
    /// TryPerformCommandAsync.
    /// </summary>
    private async void AddRadioButton_Click(object sender, RoutedEventArgs e) => await TryPerformCommandAsync("Add radio", AddRadioAsync);
    private async void EditRadioButton_Click(object sender, RoutedEventArgs e) => await TryPerformCommandAsync("Edit radio", EditRadioAsync);
    private async void EditGroupButton_Click(object sender, RoutedEventArgs e) => await TryPerformCommandAsync("Edit radio group", EditGroupAsync);
    private async void DeleteGroupButton_Click(object sender, RoutedEventArgs e) => await TryPerformCommandAsync("Delete radio group", DeleteGroupAsync);
    /// <summary>
    /// Double-tapping the list runs the same edit as the edit button, acting on the currently
    /// selected radio.
    /// </summary>
    private async void RadiosList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => await TryPerformCommandAsync("Edit radio", async () => await EditRadioAsync());
}
