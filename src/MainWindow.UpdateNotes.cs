/*
 * Builds the update-notes view in code rather than markup: kind chips with a dot and a count,
 * timeline groups, and the note rows inside each group. Every piece reads its values through
 * bindings to its data context. Chips and groups get the same kind style classes from one shared
 * helper. Each group creates one note row per entry in its Items, so the same builders serve any
 * number of groups and notes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    /// <summary>Kind styles of an update note: IsNew/IsImp/IsFix/IsSec/IsAi toggle the new/imp/fix/sec/ai classes.</summary>
    private static void BindUpdKindClasses(StyledElement target)
    {
        // Each class is added while its bound flag is true and removed when it turns false; the
        // flags are bound independently, so nothing here stops two kinds from applying at once.
        target.BindClass("new", new Binding("IsNew"), null);
        target.BindClass("imp", new Binding("IsImp"), null);
        target.BindClass("fix", new Binding("IsFix"), null);
        target.BindClass("sec", new Binding("IsSec"), null);
        target.BindClass("ai", new Binding("IsAi"), null);
    }

    /// <summary>Kind chip of the update notes: a dot and a count; a tap goes to UpdNoteChipTapped.</summary>
    private Control BuildUpdChip()
    {
        var chip = new Border
        {
            Height = 22,
            Padding = new Thickness(7, 0, 7, 0),
            CornerRadius = new CornerRadius(7),
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Thickness(2, 1, 2, 1),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        chip.Classes.Add("updchip");
        BindUpdKindClasses(chip);
        // Handling both Direct and Bubble routes means a tap on the dot or the count text still
        // reaches the chip's handler.
        chip.AddHandler(TappedEvent, UpdNoteChipTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        chip.Child = row;

        var dot = new Ellipse { Width = 5, Height = 5, VerticalAlignment = VerticalAlignment.Center };
        dot.Classes.Add("updchipdot");
        row.Children.Add(dot);

        var text = new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        text.Classes.Add("updchiptext");
        // Nothing is formatted here; the count text comes straight from the chip's data context.
        text.Bind(TextBlock.TextProperty, new Binding("CountText"));
        row.Children.Add(text);

        return chip;
    }

    /// <summary>One group of update notes: a dot and a vertical line on the left form the timeline, the group label and its notes on the right.</summary>
    private Control BuildUpdGroup()
    {
        // The first column is 20 wide to match the 20-wide disc, the 12 column is the gap before
        // the text, and the star column takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,12,*"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        grid.Classes.Add("updgroup");
        BindUpdKindClasses(grid);

        var rail = new DockPanel();
        Grid.SetColumn(rail, 0);
        grid.Children.Add(rail);

        var disc = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10) };
        disc.Classes.Add("updgdisc");
        // The disc is docked to the top, and the line, as the last child, fills the rest of the
        // rail's height, so the line runs down the whole group.
        DockPanel.SetDock(disc, Dock.Top);
        var discDot = new Ellipse { Width = 7, Height = 7 };
        discDot.Classes.Add("updgdot");
        disc.Child = discDot;
        rail.Children.Add(disc);

        var line = new Border
        {
            Width = 2,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        line.Classes.Add("updgline");
        rail.Children.Add(line);

        var body = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        Grid.SetColumn(body, 2);
        grid.Children.Add(body);

        var tag = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold, LetterSpacing = 0.3, LineHeight = 20 };
        tag.Classes.Add("updgtag");
        tag.Bind(TextBlock.TextProperty, new Binding("Tag"));
        // When HasTag is false the label is hidden, and the group shows only its notes.
        tag.Bind(IsVisibleProperty, new Binding("HasTag"));
        body.Children.Add(tag);

        var notes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildUpdNote())
        };
        notes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        body.Children.Add(notes);

        return grid;
    }

    /// <summary>The text of one update note.</summary>
    private static Control BuildUpdNote()
    {
        // The -8 side margins cancel the 8 side padding, so the note text lines up with the group
        // label while the note's background reaches 8 past it on each side.
        var note = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(-8, 2, -8, 0)
        };
        note.Classes.Add("updnote");

        var text = new TextBlock
        {
            FontSize = 12.5,
            LineHeight = 21.25,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Start
        };
        text.Classes.Add("updnotetext");
        // A binding with no path binds to the data context itself, so the item is the text shown.
        text.Bind(TextBlock.TextProperty, new Binding());
        note.Child = text;

        return note;
    }
}
