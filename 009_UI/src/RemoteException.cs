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
}
