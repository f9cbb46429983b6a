namespace LORVOLIA.Core.Radio;

/// <summary>
/// Per-command outcome for a single read-command diagnostic.
/// </summary>
public enum ReadCommandStatus
{
    /// <summary>
    /// The driver intentionally did not send this command.
    /// </summary>
    Skipped = 0,

    /// <summary>
    /// The driver wanted to send this command but no entry existed in the
    /// active driver's command set.
    /// </summary>
    MissingCommand = 1,

    /// <summary>
    /// The driver sent the command and received a usable reply.
    /// </summary>
    Success = 2,

    /// <summary>
    /// The driver sent the command but the radio did not reply in time.
    /// </summary>
    NoResponse = 3,

    /// <summary>
    /// The driver collected only part of a reply before timing out.
    /// </summary>
    PartialResponse = 4,

    /// <summary>
    /// The radio replied but post-processing produced no values.
    /// </summary>
    ParseEmpty = 5,

    /// <summary>
    /// An exception was thrown while sending the command, reading the
    /// reply, or parsing it.
    /// </summary>
    Error = 6,

    /// <summary>
    /// The transport refused or failed the exchange before any reply arrived.
    /// </summary>
    Rejected = 7,

    /// <summary>Same as <see cref="PartialResponse"/>.</summary>
    Partial = PartialResponse,
}
