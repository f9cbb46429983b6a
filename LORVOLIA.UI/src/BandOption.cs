/*
 * Pairs a fixed display name with an active flag that notifies bound views when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class BandOption : ObservableObject
{
    public BandOption(string name, bool isActive)
    {
        Name = name;
        IsActive = isActive;
    }

    public string Name { get; }
    /// <summary>
    /// The toolkit's source generator turns this field into the IsActive property used in the
    /// constructor.
    /// </summary>
    [ObservableProperty] private bool _isActive;
    public override string ToString() => Name;
}
