/// <summary>
/// Declares an internal sealed type with no members, state or behavior.
/// </summary>
internal sealed class Marker
{
}
