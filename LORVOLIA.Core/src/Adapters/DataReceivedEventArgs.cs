/*
 * Carries one chunk of received bytes plus a UTC timestamp; AdapterBase.RaiseDataReceived creates
 * one for each DataReceived notification.
 */
using System;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Event args for data received
/// </summary>
public class DataReceivedEventArgs : EventArgs
{
    private readonly byte[] _data;
    private readonly DateTime _timestamp;

    public DataReceivedEventArgs(byte[] data)
    {
        _data = data;
        // The timestamp is taken when these args are constructed, not when the bytes arrived.
        _timestamp = DateTime.UtcNow;
    }

    public byte[] Data => _data;
    public DateTime Timestamp => _timestamp;
}
