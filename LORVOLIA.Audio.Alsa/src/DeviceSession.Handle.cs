using System;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

internal sealed partial class DeviceSession
{
    private IntPtr _handle;
    private IntPtr _hwParams;
    private readonly AudioFormat _format;
    private readonly int _periodFrames;
    private readonly string _alsaName;
    private DeviceSession(IntPtr h, IntPtr hw, AudioFormat fmt, int period, string name)
    {
        Handle = h;
        _hwParams = hw;
        _format = fmt;
        _periodFrames = period;
        _alsaName = name;
    }
}
