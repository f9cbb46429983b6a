using System;

public sealed class RemoteException : Exception
{
    private readonly string _remoteStackTrace;

    public RemoteException(string stackTrace, string message)
        : base(message)
    {
        // The remote stack trace is stored separately from this exception's own trace.
        _remoteStackTrace = stackTrace;
    }

    /// <summary>The management action the service refused.</summary>
    public string? Operation { get; init; }

    /// <summary>The error code the service sent with the refusal, if any.</summary>
    public string? GetErrorCode() => _remoteStackTrace;
}
