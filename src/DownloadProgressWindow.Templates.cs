using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Alvavan.UI;

public partial class DownloadProgressWindow : Window
{
    /// <summary>Items panel for the segmented overall bar: one row,
    /// segments share the width evenly.</summary>
    internal static ITemplate<Panel?> SegmentsPanelTemplate =>
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    /// <summary>One segment of the overall bar; colour and opacity come
    /// from the bound item.</summary>
    internal static IDataTemplate SegmentTemplate =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // 0.75 on each side gives a 1.5 px gap between neighbouring segments.
            var segment = new Border
            {
                Margin = new Thickness(0.75, 0, 0.75, 0),
                Height = 6,
                CornerRadius = new CornerRadius(1.5),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Bindings resolve against the item set as this element's data context.
            segment.Bind(Border.BackgroundProperty, new Binding("Fill"));
            segment.Bind(Visual.OpacityProperty, new Binding("FillOpacity"));
            return segment;
        });

    /// <summary>Items panel for the per-connection list: two columns.</summary>
    internal static ITemplate<Panel?> ConnectionsPanelTemplate =>
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

    /// <summary>One connection row: label, progress track, percentage.</summary>
    internal static IDataTemplate ConnectionRowTemplate =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Fixed widths: 46 px label, 9 px gaps, 38 px percentage; the track takes whatever
            // width is left.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("46,9,*,9,38"),
                Margin = new Thickness(11, 3.5, 11, 3.5),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var label = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 0);
            label.Classes.Add("muted");
            label.Bind(TextBlock.TextProperty, new Binding("ConnLabel"));
            row.Children.Add(label);

            // ClipToBounds keeps the fill and its rounded corners inside the track's outline.
            var track = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
            };
            Grid.SetColumn(track, 2);
            // A dynamic resource, so the track colour follows theme or resource changes without
            // rebuilding the row.
            track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AlvavanTrack"));

            // The fill's share of the track is FillStar / (FillStar + RestStar), assuming both
            // bind to star lengths; with 3* and 1* the fill covers 75% of the track width. A column
            // definition has no data context of its own, so both bind through the grid.
            var inner = new Grid();
            var fillColumn = new ColumnDefinition();
            BindingOperations.Apply(fillColumn, ColumnDefinition.WidthProperty,
                new Binding("FillStar").Initiate(inner, ColumnDefinition.WidthProperty)!, null);
            inner.ColumnDefinitions.Add(fillColumn);
            var restColumn = new ColumnDefinition();
            BindingOperations.Apply(restColumn, ColumnDefinition.WidthProperty,
                new Binding("RestStar").Initiate(inner, ColumnDefinition.WidthProperty)!, null);
            inner.ColumnDefinitions.Add(restColumn);

            var fill = new Border
            {
                CornerRadius = new CornerRadius(4),
            };
            Grid.SetColumn(fill, 0);
            fill.Bind(Border.BackgroundProperty, new Binding("Fill"));
            inner.Children.Add(fill);

            track.Child = inner;
            row.Children.Add(track);

            var percent = new TextBlock
            {
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(percent, 4);
            percent.Classes.Add("mono");
            percent.Classes.Add("text2");
            percent.Bind(TextBlock.TextProperty, new Binding("PercentStr"));
            row.Children.Add(percent);

            return row;
        });
}
