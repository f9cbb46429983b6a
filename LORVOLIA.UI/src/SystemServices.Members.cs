/// <summary>Members of <see cref="SystemServices"/> that its other part uses and no part held.</summary>
public sealed partial class SystemServices
{
    /// <summary>Stops and releases the audio output.</summary>
    public void Shutdown()
    {
        lock (_gate)
        {
            _wasapiOut?.Stop();
            _wasapiOut?.Dispose();
            _wasapiOut = null;
            _bufferedProvider = null;
            _mmDevice?.Dispose();
            _mmDevice = null;
        }
    }
}
