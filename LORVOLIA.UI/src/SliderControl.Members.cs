using Microsoft.UI.Xaml.Controls;

/// <summary>Members of <see cref="SliderControl"/> that its other part uses and no part held.</summary>
public sealed partial class SliderControl
{
    /// <summary>The box takes digits only (ports, counts), so other typed text is refused.</summary>
    private void OnInnerTextBoxBeforeTextChanging(TextBox sender, TextBoxBeforeTextChangingEventArgs args) =>
        args.Cancel = args.NewText.Any(c => !char.IsDigit(c));
}
