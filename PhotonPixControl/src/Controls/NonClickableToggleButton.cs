using Avalonia.Controls.Primitives;

namespace Dravario.UI.Controls;

/// <summary>
/// A toggle button that only shows its bound IsChecked state; clicking it does not change it.
/// </summary>
public class NonClickableToggleButton : ToggleButton
{
    protected override Type StyleKeyOverride => typeof(ToggleButton);

    protected override void Toggle()
    {
    }
}
