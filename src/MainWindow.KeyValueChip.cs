/*
 * Builds the chip for whichever item becomes its DataContext: fixed layout values set the size,
 * theme brushes are bound as live resources, and two monospace texts bind by property name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    // Small rounded chip showing a bound item's Key and Value side by side.
    private Control BuildKeyValueChip()
    {
        // The font is looked up once, so later changes to this resource do not reach the chip; the
        // cast throws if the resource is not a FontFamily.
        var monoFont = (FontFamily)this.FindResource("AlvavanMono")!;

        // Vertical padding is zero because the fixed 24 height and the centred StackPanel place
        // the text.
        var chip = new Border
        {
            Height = 24,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 6, 6),
            BorderThickness = new Thickness(1),
            FlowDirection = FlowDirection.LeftToRight,
        };
        // Binding to a resource observable lets the brush follow later resource changes, such as a
        // theme switch.
        chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("AlvavanSurface"));
        chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable("AlvavanBorder2"));

        var keyText = new TextBlock
        {
            FontFamily = monoFont,
            FontSize = 10.5,
        };
        // A path-only binding resolves against the inherited DataContext.
        keyText[!TextBlock.TextProperty] = new Binding("Key");
        keyText.Bind(TextBlock.ForegroundProperty, keyText.GetResourceObservable("AlvavanMuted"));

        var valueText = new TextBlock
        {
            FontFamily = monoFont,
            FontSize = 10.5,
        };
        valueText[!TextBlock.TextProperty] = new Binding("Value");
        valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("AlvavanText"));

        chip.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { keyText, valueText },
        };

        return chip;
    }
}
