/*
 * Builds item templates in code for the main window's lists: a ranked file row, a category chip
 * for the "add URL" picker, and a horizontal wrapping items panel. Each builder returns a new
 * detached control tree whose bindings name properties by string, so they resolve against whatever
 * item becomes the DataContext. The chip is the exception: its command is resolved on the window's
 * DataContext, and it passes the item's Key as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    private static partial class ItemTemplates
    {
        /// <summary>Ranked file row: rank, extension badge, file name and date, with the size docked right.</summary>
        public static Control BuildRankedFileRow()
        {
            // A DockPanel docks children in the order they are added and lets the last child fill
            // the rest. So the size must be added and docked right before the row.
            var root = new DockPanel();

            // FlowDirection is pinned to LeftToRight so the size string keeps its reading order
            // even when the row inherits a right-to-left layout.
            var size = new TextBlock
            {
                Classes = { "mono" },
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(size, Dock.Right);
            size.Bind(TextBlock.TextProperty, new Binding("SizeStr"));
            // Binding Foreground to the "AlvavanText" resource observable re-reads the brush when the
            // resource changes, such as on a theme switch; a plain lookup would keep the first
            // brush.
            size.Bind(TextBlock.ForegroundProperty, size.GetResourceObservable("AlvavanText"));
            root.Children.Add(size);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            root.Children.Add(row);

            // The fixed width keeps badges and names aligned across rows whether the rank has one
            // or two digits.
            var rank = new TextBlock
            {
                Classes = { "mono", "muted" },
                FontSize = 11,
                Width = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            rank.Bind(TextBlock.TextProperty, new Binding("RankStr"));
            row.Children.Add(rank);

            var badge = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(8)
            };
            // The same Badge value drives both the background, through the converter, and the
            // label text below.
            badge.Bind(Border.BackgroundProperty, new Binding("Badge") { Converter = ExtBadgeBrushConverter.Instance });
            var badgeText = new TextBlock
            {
                Classes = { "mono" },
                FontSize = 8.5,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            badge.Child = badgeText;
            row.Children.Add(badge);

            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };
            row.Children.Add(details);

            var fileName = new TextBlock { FontSize = 12 };
            fileName.Bind(TextBlock.TextProperty, new Binding("Filename"));
            fileName.Bind(TextBlock.ForegroundProperty, fileName.GetResourceObservable("AlvavanText"));
            details.Children.Add(fileName);

            // The date takes its colour from the "muted" class instead of the theme resource
            // observable used for the file name.
            var date = new TextBlock
            {
                Classes = { "muted" },
                FontSize = 10.5
            };
            date.Bind(TextBlock.TextProperty, new Binding("DateStr"));
            details.Children.Add(date);

            return root;
        }

        /// <summary>Category chip of the "add URL" picker; marked active while its category is selected.</summary>
        public static Control BuildAddUrlCategoryChip()
        {
            var chip = new Button
            {
                Classes = { "chip" },
                Height = 34,
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(13, 0, 13, 0)
            };
            // The "active" class is toggled by IsAddUrlSelected on the item, so the chip's look
            // follows the selection state.
            chip.BindClass("active", new Binding("IsAddUrlSelected"), null!);
            // The chip's DataContext is the category item, so the command is resolved on the
            // window's DataContext.
            chip.Bind(Button.CommandProperty, WindowBinding("SelectAddUrlCatCommand"));
            // Passing the item's Key lets one window-level command tell which chip was clicked.
            chip.Bind(Button.CommandParameterProperty, new Binding("Key"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center
            };
            chip.Content = content;

            var dot = new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(3)
            };
            // No converter is set here, unlike the badge, so the item's Dot value is applied to
            // Background as given.
            dot.Bind(Border.BackgroundProperty, new Binding("Dot"));
            content.Children.Add(dot);

            var label = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            content.Children.Add(label);

            return chip;
        }

        public static Control BuildHorizontalWrapItemsPanel()
        {
            var panel = new WrapPanel();
            // The orientation is set at template priority rather than as a local value, so a local
            // value set later takes precedence over it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
