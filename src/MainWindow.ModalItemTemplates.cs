/*
 * Builds, in code, the controls that item templates use for each row or tile of several lists:
 * site rules, per-browser details, a small bar chart, correction choices and plain name labels,
 * plus the wrap panels that lay some of those lists out. Each builder returns a new control tree
 * whose plain bindings resolve against the item it is shown for. Buttons inside a row reach
 * commands on the window's view model through WindowCommand, and each passes an item field as the
 * command parameter. Theme colours come from dynamic resources, so they follow resource changes at
 * runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Alvavan.UI.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Alvavan.UI
{
    public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
    {
        private static partial class ItemTemplates
        {
            /// <summary>
            /// A row's DataContext is its item, so a plain Binding to the command name would look
            /// on the item; this walks up to the enclosing Window and binds
            /// "DataContext.&lt;name&gt;", e.g. "DeleteSiteRuleCommand" resolves to that command on
            /// the window's view model.
            /// </summary>
            private static Binding WindowCommand(string commandName) =>
                new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                };

            public static Control BuildSiteRuleRow()
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };

                var delete = new Button
                {
                    Width = 26,
                    Height = 26,
                    Padding = new Thickness(0)
                };
                // DockPanel lets its last child fill by default, so the button is added first and
                // docked right, and the text added after it takes the remaining width; swapping
                // the order would make the button fill instead.
                DockPanel.SetDock(delete, Dock.Right);
                delete.Classes.Add("ghost");
                delete.Bind(Button.CommandProperty, WindowCommand("DeleteSiteRuleCommand"));
                // Passes the item's Host, which tells the shared window command which rule to
                // delete.
                delete.Bind(Button.CommandParameterProperty, new Binding("Host"));

                // The path draws two diagonal strokes across a 6 to 18 box; Stretch.Uniform scales
                // them into the 10 by 10 area.
                var cross = new Path
                {
                    StrokeThickness = 2,
                    StrokeLineCap = PenLineCap.Round,
                    Width = 10,
                    Height = 10,
                    Stretch = Stretch.Uniform,
                    Data = Geometry.Parse("M6,6 L18,18 M18,6 L6,18")
                };
                // A dynamic resource rather than a fixed brush, so the stroke follows theme
                // changes.
                cross.Bind(Shape.StrokeProperty, new DynamicResourceExtension("AlvavanText2"));
                delete.Content = cross;
                row.Children.Add(delete);

                var text = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                text.Bind(TextBlock.TextProperty, new Binding("Text"));
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AlvavanText"));
                row.Children.Add(text);

                return row;
            }

            /// <summary>
            /// The browser name keeps a fixed 56-wide column on the left so details line up; the
            /// detail block, added last, fills the rest and wraps.
            /// </summary>
            public static Control BuildBrowserDetailRow()
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

                var browser = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Width = 56
                };
                DockPanel.SetDock(browser, Dock.Left);
                browser.Bind(TextBlock.TextProperty, new Binding("Browser"));
                browser.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AlvavanText"));
                row.Children.Add(browser);

                var detail = new TextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                };
                detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
                detail.Classes.Add("muted");
                row.Children.Add(detail);

                return row;
            }

            public static Panel BuildBarItemsPanel()
            {
                // Items flow left to right and wrap onto new lines when the width runs out.
                return new WrapPanel();
            }

            /// <summary>
            /// The bar grows up from the bottom of a fixed 42-high track, e.g. a BarHeight of 21
            /// fills the lower half; ClipToBounds cuts off any part of a bar taller than the track.
            /// </summary>
            public static Control BuildBarColumn()
            {
                var column = new StackPanel
                {
                    Width = 52,
                    Margin = new Thickness(0, 0, 6, 6),
                    Spacing = 4
                };

                var track = new Border
                {
                    Height = 42,
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true
                };
                track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AlvavanTrack"));

                var bar = new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    CornerRadius = new CornerRadius(6)
                };
                bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
                // The fill brush comes from each item, not from theme resources, so bars can
                // differ in colour.
                bar.Bind(Border.BackgroundProperty, new Binding("Fill"));
                track.Child = bar;
                column.Children.Add(track);

                var label = new TextBlock
                {
                    FontSize = 8.5,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                label.Classes.Add("mono");
                label.Classes.Add("muted");
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                column.Children.Add(label);

                return column;
            }

            public static Panel BuildCorrectionItemsPanel()
            {
                return new WrapPanel();
            }

            /// <summary>
            /// Each button sends the item's Class as the parameter to the window's
            /// ApplyCorrectionCommand, found through WindowCommand.
            /// </summary>
            public static Control BuildCorrectionButton()
            {
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(12, 7, 12, 7),
                    MinWidth = 104,
                    CornerRadius = new CornerRadius(9)
                };
                button.Classes.Add("ghost");
                button.Bind(Button.CommandProperty, WindowCommand("ApplyCorrectionCommand"));
                button.Bind(Button.CommandParameterProperty, new Binding("Class"));

                var content = new StackPanel { Spacing = 1 };

                var label = new TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AlvavanText"));
                content.Children.Add(label);

                // The muted class styles the category line under the bold label.
                var category = new TextBlock { FontSize = 10.5 };
                category.Classes.Add("muted");
                category.Bind(TextBlock.TextProperty, new Binding("CategoryLabel"));
                content.Children.Add(category);

                button.Content = content;
                return button;
            }

            /// <summary>
            /// Shows only the item's DisplayName, with no styling of its own.
            /// </summary>
            public static Control BuildDisplayNameText()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                return text;
            }

            public static Panel BuildWrapItemsPanel()
            {
                // Wrapping layout like the bar and correction panels; each builder returns a new
                // panel instance.
                return new WrapPanel();
            }
        }
    }
}
