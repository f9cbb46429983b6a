/*
 * Event arguments that hold a read-only list of changed pack identifiers, stored as passed.
 */
using System;
using System.Collections.Generic;

public sealed class TextListEventArgs : EventArgs
{
    private readonly IReadOnlyList<string> _changedPackIds;

    public TextListEventArgs(IReadOnlyList<string> changedPackIds)
    {
        _changedPackIds = changedPackIds;
    }
}
