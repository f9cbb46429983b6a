/*
 * Event data that carries a numeric code, a message, a stack trace and a hint, each stored once in
 * a readonly field by the constructor.
 */
using System;

public sealed class ResultEventArgs : EventArgs
{
    private readonly uint _code;
    private readonly string _message;
    private readonly string _stackTrace;
    private readonly string _hint;

    public ResultEventArgs(uint code, string message, string stackTrace, string hint)
    {
        _code = code;
        _message = message;
        _stackTrace = stackTrace;
        _hint = hint;
    }
}
