/*
 * Extends NumberBox by subscribing to BeforeTextChanging on the template's inner text box named
 * InputBox, so edits can be inspected before they apply.
 */
using Microsoft.UI.Xaml.Controls;

public sealed partial class SliderControl : NumberBox
{
    private TextBox? _innerTextBox;

    public SliderControl()
    {
    }

    protected override void OnApplyTemplate()
    {
        // Unhooking the previous box first keeps a reapplied template from leaving a handler on a
        // stale box.
        if (_innerTextBox is not null)
            _innerTextBox.BeforeTextChanging -= OnInnerTextBoxBeforeTextChanging;

        base.OnApplyTemplate();

        _innerTextBox = GetTemplateChild("InputBox") as TextBox;

        if (_innerTextBox is not null)
            _innerTextBox.BeforeTextChanging += OnInnerTextBoxBeforeTextChanging;
    }
}
