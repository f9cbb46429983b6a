/*
 * Lists the states a bridge profile can be reported in.
 */
namespace LORVOLIA.Core.Infrastructure;

public enum BridgeProfileState
{
    Disabled,
    Available,
    NotInBuild,
    Unknown,
}
