using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Makes the handler for one configured radio: the adapter is picked from
/// <c>radio.Connection.Type</c> (see ConnectionTypes). The handler comes back not yet connected.
/// </summary>
public interface IRadioHandlerFactory
{
    IRadioHandler Create(RadioConfiguration radio, RadioHandbook handbook, ILoggerFactory loggerFactory);
}
