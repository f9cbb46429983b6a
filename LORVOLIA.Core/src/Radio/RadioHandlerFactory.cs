using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Creates and connects the handler of one configured radio: loads its handbook, picks the adapter
/// by <see cref="ConnectionTypes"/> and connects. A group takes <see cref="CreateAsync"/> as its
/// <c>RadioHandlerFactory</c>.
/// </summary>
public sealed class RadioHandlerFactory : LORVOLIA.Core.Hub.IRadioHandlerFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly HandbookRepository _handbooks;
    private readonly CoreRuntimePaths _runtimePaths;
    private readonly IAudioDeviceEnumerator? _audioDevices;
    private readonly IAudioEndpointRecoveryHost? _audioRecoveryHost;

    public RadioHandlerFactory(
        ILoggerFactory loggerFactory,
        HandbookRepository handbooks,
        CoreRuntimePaths runtimePaths,
        IAudioDeviceEnumerator? audioDevices = null,
        IAudioEndpointRecoveryHost? audioRecoveryHost = null)
    {
        _loggerFactory = loggerFactory;
        _handbooks = handbooks;
        _runtimePaths = runtimePaths;
        _audioDevices = audioDevices;
        _audioRecoveryHost = audioRecoveryHost;
    }

    /// <summary>
    /// Returns the handler also when the connect fails; its <see cref="IRadioHandler.ConnectionState"/>
    /// then tells the group. Throws when the handbook cannot be loaded or the connection type is
    /// not supported.
    /// </summary>
    public async Task<IRadioHandler> CreateAsync(RadioConfiguration config, CancellationToken ct)
    {
        var handbook = _handbooks.LoadHandbook(config.Handbook)
            ?? throw new InvalidOperationException($"Handbook '{config.Handbook}' of radio '{config.Id}' could not be loaded");
        var adapter = CreateAdapter(config.Connection.Type);
        var handler = new RadioHandler(
            _loggerFactory.CreateLogger<RadioHandler>(), adapter, handbook, config,
            audioDevices: _audioDevices, audioRecoveryHost: _audioRecoveryHost);
        await handler.ConnectAsync(ct);
        return handler;
    }

    /// <summary>The adapter for a connection type, matched leniently (see <see cref="ConnectionTypes.Normalize"/>).</summary>
    public IInterfaceAdapter CreateAdapter(string? connectionType) => ConnectionTypes.Normalize(connectionType) switch
    {
        ConnectionTypes.Serial => new SerialAdapter(_loggerFactory.CreateLogger<SerialAdapter>(), _runtimePaths),
        ConnectionTypes.IcomNetwork => new IcomNetworkAdapter(_loggerFactory.CreateLogger<IcomNetworkAdapter>(), _runtimePaths),
        ConnectionTypes.Flex => new FlexRadioAdapter(_loggerFactory.CreateLogger<FlexRadioAdapter>(), _runtimePaths),
        ConnectionTypes.Tci => new TciAdapter(_loggerFactory.CreateLogger<TciAdapter>(), _runtimePaths),
        _ => throw new NotSupportedException($"Connection type '{connectionType}' is not supported"),
    };
}
