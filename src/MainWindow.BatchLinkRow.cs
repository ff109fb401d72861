/*
 * Builds the rows of a list of found links in code rather than markup, each row a check box bound
 * to an item's IsChecked, IsVisibleInFilter, DisplayHost, SizeText, IsAlreadyInList, IsVideo and
 * ShownName properties. CreateFoundItemRow fills a DockPanel using CreateMutedText for
 * right-docked muted labels and CreateBadge for right-docked labelled pills. The two panel
 * factories give items panels with spacing of 2 or 10.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    private static StackPanel CreateCompactItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a locally set Spacing still take precedence over this default.
        panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
        return panel;
    }

    private static CheckBox CreateFoundItemRow()
    {
        var row = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 30d
        };
        // Two-way, so ticking the row writes back to the item's IsChecked.
        row.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        // Filtering hides rows through this binding instead of removing items.
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleInFilter"));

        var dock = new DockPanel();
        row.Content = dock;

        // Right-docked children stack inward in the order added, so the host sits at the far
        // right, then the size and the two badges; the name, added last, fills the remaining
        // space.
        var host = CreateMutedText("DisplayHost");
        host.FlowDirection = FlowDirection.LeftToRight;
        dock.Children.Add(host);

        var size = CreateMutedText("SizeText");
        // Hides the size label when SizeText is null or empty, so it leaves no gap.
        size.Bind(Visual.IsVisibleProperty, new Binding("SizeText") { Converter = StringConverters.IsNotNullOrEmpty });
        dock.Children.Add(size);

        // Badge texts come from the window's DataContext.T, not from the item.
        dock.Children.Add(CreateBadge("AlvavanAmberSoft", "AlvavanAmber", "IsAlreadyInList", "DataContext.T.BlInList"));
        dock.Children.Add(CreateBadge("AlvavanAccentSoft", "AlvavanAccent", "IsVideo", "DataContext.T.BlVideo"));

        var name = new TextBlock
        {
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        name.Bind(TextBlock.TextProperty, new Binding("ShownName"));
        dock.Children.Add(name);

        return row;
    }

    private static TextBlock CreateMutedText(string path)
    {
        var text = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8d, 0d, 0d, 0d)
        };
        DockPanel.SetDock(text, Dock.Right);
        text.Classes.Add("mono");
        text.Classes.Add("muted");
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static Border CreateBadge(string backgroundKey, string foregroundKey, string visiblePath, string textPath)
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(6d, 6d, 6d, 6d),
            Padding = new Thickness(6d, 1d, 6d, 1d),
            Margin = new Thickness(8d, 0d, 0d, 0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(badge, Dock.Right);
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension(backgroundKey));
        badge.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var text = new TextBlock { FontSize = 10.5 };
        // The badge's own DataContext is the list item, so the text path is resolved from the
        // ancestor Window to reach the window-level strings.
        text.Bind(TextBlock.TextProperty, new Binding(textPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
        badge.Child = text;

        return badge;
    }

    private static StackPanel CreateSpacedItemsPanel()
    {
        var panel = new StackPanel();
        // Same as the compact panel but with 10 spacing between items.
        panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
        return panel;
    }
}
