namespace LORVOLIA.Contracts;

/// <summary>
/// Message type tags shared by the management and control endpoints.
/// </summary>
public static class Type
{
    public const string Response = "response";
}
