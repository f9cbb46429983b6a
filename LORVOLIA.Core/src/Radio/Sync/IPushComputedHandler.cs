namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Optional driver hook for values the driver pushes back to log clients.
/// </summary>
internal interface IPushComputedHandler
{
    /// <summary>
    /// Synchronously accept a verb the driver pushed back to log clients.
    /// <paramref name="args"/> is the payload after the verb.
    /// </summary>
    void Handle(string command, string[] args, int ourTrx);
}
