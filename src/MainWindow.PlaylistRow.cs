/*
 * Builds in code the visual for a single playlist entry: a clickable Button whose appearance and
 * behaviour come from bindings, with colours taken from dynamic resources. IsChecked picks between
 * an empty and a filled check box and sets a "sel" style class. IsAvailable enables the button and
 * chooses whether the trailing cell shows the duration or an unavailable badge. HasTone decides
 * whether the thumbnail shows a coloured swatch with a play mark. Because the colours are dynamic
 * resource references, a theme change restyles rows already built without rebuilding them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alvavan.UI.ViewModels;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    /// <summary>
    /// Builds the visual tree for one playlist row. Every binding path resolves against the row's
    /// data context, except the badge text, which reaches up to the window's.
    /// </summary>
    private Control BuildPlaylistRow()
    {
        // Falls back to the default font when the AlvavanMono resource cannot be found, so index and
        // duration text still render.
        var monoFont = this.FindResource("AlvavanMono") as FontFamily ?? FontFamily.Default;

        // The whole row is the Button, so clicking anywhere runs ToggleCommand. When IsAvailable
        // is false the button is disabled and the command cannot be triggered. The grid alternates
        // content and 12-pixel gap columns: content sits in columns 0, 2, 4, 6 and 8, and the odd
        // columns stay empty as spacing. Only column 6, the title, is star-sized, so it takes all
        // leftover width and trims with an ellipsis. The Auto columns size to the index text and
        // to the duration or badge.
        var row = new Button
        {
            Classes = { "plrow" },
            [!Visual.OpacityProperty] = new Binding("RowOpacity"),
            [!Button.CommandProperty] = new Binding("ToggleCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("IsAvailable"),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("17,12,Auto,12,64,12,*,12,Auto"),
                Children =
                {
                    new Panel
                    {
                        // The 17x17 size matches the first column. LeftToRight is fixed here, and
                        // on the index, thumbnail and duration, so the check mark, digits and play
                        // triangle are not mirrored when the window lays out right to left.
                        [Grid.ColumnProperty] = 0,
                        Width = 17,
                        Height = 17,
                        FlowDirection = FlowDirection.LeftToRight,
                        Children =
                        {
                            new Border
                            {
                                // The two Borders overlap inside the Panel. Their visibility is
                                // bound to IsChecked and its negation (the leading "!" inverts the
                                // bound value), so only one shows at a time: an outlined box when
                                // unchecked, a filled accent box with a tick when checked. The
                                // tick's points span 14 by 9.5 units; Stretch.Uniform scales them
                                // by min(9/14, 7/9.5), about 0.64, giving a mark about 9 by 6 that
                                // fits inside the 9x7 box.
                                CornerRadius = new CornerRadius(5),
                                BorderThickness = new Thickness(1.5),
                                [!Border.BorderBrushProperty] = new DynamicResourceExtension("AlvavanMuted"),
                                [!Visual.IsVisibleProperty] = new Binding("!IsChecked")
                            },
                            new Border
                            {
                                CornerRadius = new CornerRadius(5),
                                [!Border.BackgroundProperty] = new DynamicResourceExtension("AlvavanAccent"),
                                [!Visual.IsVisibleProperty] = new Binding("IsChecked"),
                                Child = new ShapePath
                                {
                                    Stroke = Brushes.White,
                                    StrokeThickness = 2,
                                    StrokeLineCap = PenLineCap.Round,
                                    StrokeJoin = PenLineJoin.Round,
                                    Width = 9,
                                    Height = 7,
                                    Stretch = Stretch.Uniform,
                                    Data = Geometry.Parse("M5,12.5 L9.5,17 L19,7.5")
                                }
                            }
                        }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        [!TextBlock.TextProperty] = new Binding("IndexText"),
                        MinWidth = 20,
                        FontFamily = monoFont,
                        FontSize = 11,
                        TextAlignment = TextAlignment.Center,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AlvavanMuted"),
                        FlowDirection = FlowDirection.LeftToRight,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 4,
                        Width = 64,
                        Height = 36,
                        CornerRadius = new CornerRadius(6),
                        ClipToBounds = true,
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("AlvavanTrack"),
                        Child = new Panel
                        {
                            FlowDirection = FlowDirection.LeftToRight,
                            Children =
                            {
                                new Border
                                {
                                    // Tone and its play mark are shown only when HasTone is true;
                                    // otherwise the AlvavanTrack background of the enclosing Border
                                    // shows through as an empty swatch.
                                    [!Border.BackgroundProperty] = new Binding("Tone"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasTone")
                                },
                                new ShapePath
                                {
                                    Fill = new ImmutableSolidColorBrush(Color.FromUInt32(0xCCFFFFFF)),
                                    Width = 11,
                                    Height = 12,
                                    Stretch = Stretch.Uniform,
                                    Data = Geometry.Parse("M8,5 L8,19 L19,12 Z"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasTone")
                                }
                            }
                        }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 6,
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        FontSize = 12.5,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AlvavanText"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new Panel
                    {
                        [Grid.ColumnProperty] = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // The duration text and the unavailable badge share one Panel cell
                                // and draw on top of each other. Only one appears as long as
                                // IsAvailable and IsUnavailable hold opposite values. MinWidth 44
                                // keeps the Auto column at least 44 wide, even when the duration
                                // text is short.
                                [!TextBlock.TextProperty] = new Binding("DurationText"),
                                MinWidth = 44,
                                TextAlignment = TextAlignment.Right,
                                FontFamily = monoFont,
                                FontSize = 11.5,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AlvavanText2"),
                                FlowDirection = FlowDirection.LeftToRight,
                                [!Visual.IsVisibleProperty] = new Binding("IsAvailable")
                            },
                            new Border
                            {
                                Height = 20,
                                Padding = new Thickness(8, 0),
                                CornerRadius = new CornerRadius(6),
                                [!Border.BackgroundProperty] = new DynamicResourceExtension("AlvavanTrack"),
                                [!Visual.IsVisibleProperty] = new Binding("IsUnavailable"),
                                Child = new TextBlock
                                {
                                    [!TextBlock.TextProperty] = WindowBinding("T.PlUnavailable"),
                                    FontSize = 10.5,
                                    FontWeight = FontWeight.SemiBold,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AlvavanMuted")
                                }
                            }
                        }
                    }
                }
            }
        };
        // BindClass adds the "sel" class while IsChecked is true and removes it when false, so
        // styles can target checked rows with a class selector. The null argument passes no
        // anchor.
        row.BindClass("sel", new Binding("IsChecked"), null);

        // Each call builds a fresh, independent tree, and the font lookup is done once per row.
        // None of the row bindings resolve until a data context is assigned to the returned
        // control.
        return row;
    }
}
