using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Radio;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Makes the handler of one configured radio (handbook loaded, adapter picked by
/// <c>radio.Connection.Type</c>) and connects it. The handler comes back also when the connect
/// fails; its ConnectionState tells. Throws when the radio cannot be built at all.
/// </summary>
public interface IRadioHandlerFactory
{
    Task<IRadioHandler> CreateAsync(RadioConfiguration radio, CancellationToken ct);
}
