/*
 * Builds a dialog whose content is a stack with one entry per message, keeping each message's Id
 * in input order in _messageIds.
 */
using System.Collections.Generic;
using LORVOLIA.Contracts.UpdateCheck;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// Modal dialog listing the system-published messages from the online-update check.
/// </summary>
public sealed partial class SystemMessageDialog : ContentDialog
{
    private StackPanel MessagesPanel;
    private readonly List<string> _messageIds = new List<string>();

    public SystemMessageDialog(IReadOnlyList<SystemMessage> messages)
    {
        // Must run before the loop, because it creates the panel the loop appends to.
        InitializeMessages();
        foreach (var message in messages)
        {
            _messageIds.Add(message.Id);
            MessagesPanel.Children.Add(InitializeMessages(message));
        }
        // The close handler is attached only after every message has been added.
        CloseButtonClick += InitializeMessages;
    }

    private void InitializeMessages()
    {
        MessagesPanel = new StackPanel();
        Content = MessagesPanel;
    }
}
