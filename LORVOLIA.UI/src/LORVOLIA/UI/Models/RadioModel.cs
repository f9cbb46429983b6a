/*
 * Wraps a RadioConfiguration in a record whose text form shows its name and id.
 */
using LORVOLIA.Contracts.Configuration;

namespace LORVOLIA.UI.Models;

public sealed record class RadioModel(RadioConfiguration RadioConfiguration)
{
    public override string ToString()
    {
        // Name and Id are joined around two separator strings looked up through
        // ResourceStrings.dtm.
        return RadioConfiguration.Name + ResourceStrings.dtm(1061366697) + RadioConfiguration.Id + ResourceStrings.dtm(1061366707);
    }
}
