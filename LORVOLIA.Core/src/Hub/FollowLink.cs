namespace LORVOLIA.Core.Hub;

/// <summary>
/// One follower's link to the radio it follows, as configured in <c>RadioConfiguration.Follow</c>.
/// </summary>
public sealed record FollowLink(string LeadingId, string FrequencyBasis, bool Bidirectional)
{
    public string LeadingRadioId => LeadingId;
}
