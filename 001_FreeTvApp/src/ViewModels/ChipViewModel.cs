using FreeTv.Core.Browse;

namespace FreeTv.App.ViewModels;

/// <summary>One filter chip of a page, as the chip list shows it.</summary>
internal sealed class ChipViewModel(Chip chip)
{
    public Chip Chip { get; } = chip;

    /// <summary>The text on the chip.</summary>
    public string Label => Chip.Label;
}
