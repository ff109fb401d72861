/*
 * Builds in code the visual tree for one notification card. The card is a rounded, bordered box
 * holding a three-column grid: a thin accent stripe, a title and message stack, and a dismiss
 * button. All content comes from bindings to the DataContext (Title, Message, HasMessage, Accent,
 * DismissCommand), so whoever places the returned control must give it a notification item as its
 * context. Colors come from theme resources through resource observables, so they follow resource
 * changes after the card is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Alvavan.UI
{
    public partial class MainWindow : Window, 
            Alvavan.UI.ViewModels.IWindowController, 
            Alvavan.UI.ViewModels.IFolderPicker, 
            Alvavan.UI.ViewModels.IFileSaver, 
            Alvavan.UI.ViewModels.ITextFileOpener
    {
        private partial class NotificationCard
        {
            public static Control Build()
            {
                // ClipToBounds makes the square-cornered accent stripe follow the 12px rounded
                // corners instead of poking past them.
                var card = new Border
                {
                    Padding = new Thickness(0d, 0d, 0d, 0d),
                    Margin = new Thickness(0d, 0d, 0d, 0d),
                    ClipToBounds = true,
                    BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                    CornerRadius = new CornerRadius(12d, 12d, 12d, 12d),
                };
                card.Classes.Add("card");
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AlvavanSurface"));
                card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("AlvavanBorder"));

                // Column 0 is a fixed 4px for the accent stripe, column 1 takes all remaining
                // width for the text, and column 2 sizes to the 28px button plus its 8px right
                // margin.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("4,*,Auto"),
                };
                card.Child = grid;

                var accentBar = new Border();
                Grid.SetColumn(accentBar, 0);
                // Accent is read from the DataContext and must resolve to something usable as a
                // brush, otherwise the stripe stays transparent.
                accentBar.Bind(Border.BackgroundProperty, new Binding("Accent"));
                grid.Children.Add(accentBar);

                var textPanel = new StackPanel
                {
                    Margin = new Thickness(14d, 11d, 14d, 11d),
                    Spacing = 3d,
                };
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                var titleText = new TextBlock
                {
                    FontSize = 13d,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                };
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("AlvavanText"));
                textPanel.Children.Add(titleText);

                var messageText = new TextBlock
                {
                    FontSize = 12d,
                    TextWrapping = TextWrapping.Wrap,
                };
                messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
                // The message line is shown only while HasMessage is true, so a title-only
                // notification collapses to one line.
                messageText.Bind(Visual.IsVisibleProperty, new Binding("HasMessage"));
                messageText.Classes.Add("text2");
                textPanel.Children.Add(messageText);

                var dismissButton = new Button
                {
                    Width = 28d,
                    Height = 28d,
                    Padding = new Thickness(0d, 0d, 0d, 0d),
                    Margin = new Thickness(0d, 8d, 8d, 0d),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                Grid.SetColumn(dismissButton, 2);
                dismissButton.Classes.Add("ghost");
                dismissButton.Bind(Button.CommandProperty, new Binding("DismissCommand"));
                // A Binding with no path yields the DataContext itself, so DismissCommand receives
                // the exact notification item this card shows.
                dismissButton.Bind(Button.CommandParameterProperty, new Binding());
                grid.Children.Add(dismissButton);

                // The path draws two crossing diagonals in a 6 to 18 box, and Uniform stretch
                // scales that 12-unit cross down to 11x11.
                var closeIcon = new Path
                {
                    StrokeThickness = 2d,
                    StrokeLineCap = PenLineCap.Round,
                    Width = 11d,
                    Height = 11d,
                    Stretch = Stretch.Uniform,
                    Data = Geometry.Parse("M6,6 L18,18 M18,6 L6,18"),
                };
                closeIcon.Bind(Shape.StrokeProperty, closeIcon.GetResourceObservable("AlvavanText2"));
                dismissButton.Content = closeIcon;

                return card;
            }
        }
    }
}
