using System.Collections.Generic;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Connection parameters for an adapter
/// </summary>
public class ConnectionParameters
{
    /// <summary>
    /// Serial port name (e.g., "COM3", "/dev/ttyUSB0")
    /// </summary>
    public string? SerialPortName { get; set; }

    /// <summary>
    /// Serial port baud rate
    /// </summary>
    public int BaudRate { get; set; } = 9600;

    /// <summary>
    /// Serial port data bits
    /// </summary>
    public int DataBits { get; set; } = 8;

    /// <summary>
    /// Serial port stop bits
    /// </summary>
    public int StopBits { get; set; } = 1;

    /// <summary>
    /// Serial port parity
    /// </summary>
    public string Parity { get; set; } = "None";

    /// <summary>
    /// TCP/UDP host address
    /// </summary>
    public string? Host { get; set; }

    /// <summary>
    /// TCP/UDP port number
    /// </summary>
    public int UdpPort { get; set; }

    /// <summary>
    /// CI-V address (for protocol-aware adapters)
    /// </summary>
    public string? CivAddress { get; set; }

    /// <summary>
    /// Extended properties for specialized adapters
    /// </summary>
    public Dictionary<string, object?> ExtendedProperties { get; set; } = new();
}
