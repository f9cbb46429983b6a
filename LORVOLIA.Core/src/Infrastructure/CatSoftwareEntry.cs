using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Infrastructure
{
    /// <summary>One host-observed CAT-control program, stated for display.</summary>
    /// <param name="Name">Operator-facing program name.</param>
    /// <param name="ProcessNames">Host process names that identify the program, without extension, as on <see cref="System.Diagnostics.Process.ProcessName"/>.</param>
    /// <param name="Hint">Why the owner state matters, for display text only.</param>
    public sealed record CatSoftwareEntry(
        string Name,
        IReadOnlyList<string> ProcessNames,
        string Hint);
}
