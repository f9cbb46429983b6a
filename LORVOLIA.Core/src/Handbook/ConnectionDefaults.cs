namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Connection parameters that a manufacturer handbook may propose as default UI values.
/// </summary>
public class ConnectionDefaults
{
    /// <summary>Serial baud rate.</summary>
    public int BaudRate { get; set; } = 9600;

    /// <summary>Serial data bits.</summary>
    public int DataBits { get; set; } = 8;

    /// <summary>Serial stop bits.</summary>
    public int StopBits { get; set; } = 1;

    /// <summary>Serial parity name.</summary>
    public string Parity { get; set; } = "none";

    /// <summary>CI-V address.</summary>
    public string? CivAddress { get; set; }

    /// <summary>RTS line state.</summary>
    public bool RtsEnable { get; set; }

    /// <summary>DTR line state.</summary>
    public bool DtrEnable { get; set; }
}
