/*
 * Builds, in code, the visual row for one entry of the scheduled queue, with no XAML template.
 * Every binding with a plain path resolves against the row's data context, which must expose
 * IsActiveSlot, NumberStr, CanUp, CanDown and CanDrop, plus a Row object carrying file name,
 * extension badge, status and size. Commands and tooltip text come from bindings built by
 * WindowBinding rather than from the entry. BuildSchedQueueRow lays out a grid of number, badge,
 * text block and controls, and calls QueueButton three times to make the up, down and drop
 * buttons.
 */
using Alvavan.UI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    static Button QueueButton(string canProperty, string commandName, string tipKey,
                              string geometry, double glyphSize, double strokeThickness,
                              bool roundJoin, bool danger)
    {
        // The glyph is outline only: with Fill left null, only the stroke draws the chevron or
        // cross path.
        var glyph = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(geometry),
            StrokeThickness = strokeThickness,
            StrokeLineCap = PenLineCap.Round,
            Fill = null
        };
        if (roundJoin)
            glyph.StrokeJoin = PenLineJoin.Round;

        // The path is drawn in a fixed 24 by 24 canvas, and the Viewbox scales it to glyphSize;
        // for example, a glyphSize of 13 draws it at 13/24, about 0.54 of its coordinates.
        var btn = new Button
        {
            Content = new Viewbox
            {
                Width = glyphSize, Height = glyphSize,
                Child = new Canvas { Width = 24, Height = 24, Children = { glyph } }
            }
        };
        // The qctl class and the optional danger class are what styles use to tell queue controls
        // and the destructive one apart.
        btn.Classes.Add("qctl");
        if (danger)
            btn.Classes.Add("danger");
        // Enabling comes from a flag on the entry itself, such as CanUp, so buttons that cannot
        // act on this entry are greyed out.
        btn.Bind(InputElement.IsEnabledProperty, new Binding(canProperty));
        btn.Bind(Button.CommandProperty, WindowBinding(commandName));
        // A Binding with no path yields the data context itself, so each command receives the
        // queue entry it was clicked on.
        btn.Bind(Button.CommandParameterProperty, new Binding());
        // Tooltip text is looked up under the T path through WindowBinding, using the key passed
        // in, such as ScUp.
        btn.Bind(ToolTip.TipProperty, WindowBinding("T." + tipKey));
        return btn;
    }

    // One entry of the scheduled queue: number, ext badge, name + status/size, and queue controls.
    static Control BuildSchedQueueRow()
    {
        var row = new Border
        {
            Padding = new Thickness(9, 8, 9, 8),
            Margin = new Thickness(0, 1, 0, 1)
        };
        row.Classes.Add("schedqrow");
        // The activeslot class follows the entry's IsActiveSlot flag, letting styles highlight
        // that row.
        row.BindClass("activeslot", new Binding("IsActiveSlot"), null!);

        // Columns 1, 3 and 5 hold no child and act as fixed gaps of 10, 11 and 10 between number
        // (19), badge (30), the star-sized text column and the Auto-sized controls.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("19,10,30,11,*,10,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Child = grid;

        var number = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        number.Classes.Add("mono");
        number.Classes.Add("muted");
        number.Bind(TextBlock.TextProperty, new Binding("NumberStr"));
        Grid.SetColumn(number, 0);
        grid.Children.Add(number);

        var badgeText = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Classes.Add("mono");
        badgeText.Bind(TextBlock.TextProperty, new Binding("Row.ExtBadge"));
        var badge = new Border
        {
            Width = 30, Height = 30,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText
        };
        // The badge text and its background both bind to Row.ExtBadge, with the converter turning
        // that same value into a brush.
        badge.Bind(Border.BackgroundProperty, new Binding("Row.ExtBadge") { Converter = ExtBadgeBrushConverter.Instance });
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(info, 4);
        grid.Children.Add(info);

        var name = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        name.Bind(TextBlock.TextProperty, new Binding("Row.DisplayFilename"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AlvavanText"));
        info.Children.Add(name);

        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Margin = new Thickness(0, 2, 0, 0)
        };
        info.Children.Add(meta);

        var status = new TextBlock { FontSize = 11 };
        // Each status flag toggles its own class independently, so styles can colour the label per
        // state.
        status.BindClass("st-downloading", new Binding("Row.IsDownloading"), null!);
        status.BindClass("st-paused", new Binding("Row.IsPaused"), null!);
        status.BindClass("st-queued", new Binding("Row.IsQueuedStatus"), null!);
        status.BindClass("st-failed", new Binding("Row.IsFailed"), null!);
        // The label is built from the raw status together with the T value from the window, both
        // given to StatusLabelConverter.
        status.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Converter = StatusLabelConverter.Instance,
            Bindings = { new Binding("Row.Status"), WindowBinding("T") }
        });
        meta.Children.Add(status);

        var size = new TextBlock
        {
            FontSize = 10.5,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center
        };
        size.Classes.Add("mono");
        size.Classes.Add("muted");
        size.Bind(TextBlock.TextProperty, new Binding("Row.SizeStr"));
        meta.Children.Add(size);

        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(controls, 6);
        grid.Children.Add(controls);

        // Up and down use the same stroke and size and differ only in chevron direction; the drop
        // button is slightly smaller, thicker, without round joins, and carries the danger class.
        controls.Children.Add(QueueButton("CanUp", "SchedQueueUpCommand", "ScUp",
            "M6,14 L12,8 L18,14", 13, 2.2, true, false));
        controls.Children.Add(QueueButton("CanDown", "SchedQueueDownCommand", "ScDown",
            "M6,10 L12,16 L18,10", 13, 2.2, true, false));
        controls.Children.Add(QueueButton("CanDrop", "SchedQueueDropCommand", "ScRemoveQ",
            "M6,6 L18,18 M18,6 L6,18", 12, 2.4, false, true));

        return row;
    }
}
