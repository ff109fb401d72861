/*
 * Builds, in code rather than markup, the item panels and item templates for the scheduler's
 * preset and weekday chips, the daily report bar chart, and the share bar with its legend. Each
 * data template ignores its arguments and creates fresh controls that bind to the item's
 * properties by name, so the item view models must expose names such as IsOn, Label, Key, Height,
 * Tone, BarWidth, ColorHex, PercentStr and SizeStr. Chip buttons get their commands from the
 * window's DataContext through WindowCommand rather than from the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    // ---------- Scheduler: preset chips ----------
    internal static readonly FuncTemplate<Panel?> SchedPresetPanel = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
    });

    internal static readonly FuncDataTemplate<object> SchedPresetTemplate = new((_, _) =>
    {
        var btn = new Button();
        btn.Classes.Add("presetchip");
        // The chip carries the "active" style class only while the item's IsOn is true.
        btn.BindClass("active", new Binding("IsOn"), null!);
        btn.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The command is taken from the window's view model, while Key identifies which preset the
        // chip stands for.
        btn.Bind(Button.CommandProperty, WindowCommand("SetSchedPresetCommand"));
        btn.Bind(Button.CommandParameterProperty, new Binding("Key"));
        return btn;
    });

    // ---------- Scheduler: weekday toggles (one row of 7) ----------
    internal static readonly FuncTemplate<Panel?> SchedDayPanel = new(() => new UniformGrid
    {
        Rows = 1,
        Columns = 7,
    });

    internal static readonly FuncDataTemplate<object> SchedDayTemplate = new((_, _) =>
    {
        var btn = new Button { Margin = new Thickness(2, 0, 2, 0) };
        btn.Classes.Add("daychip");
        btn.BindClass("active", new Binding("IsOn"), null!);
        btn.Bind(ContentControl.ContentProperty, new Binding("Label"));
        btn.Bind(Button.CommandProperty, WindowCommand("ToggleSchedDayCommand"));
        // An empty binding passes the whole day item as the command parameter, not a key, unlike
        // the preset chips.
        btn.Bind(Button.CommandParameterProperty, new Binding());
        return btn;
    });

    // ---------- Daily report: bar chart ----------
    internal static readonly FuncTemplate<Panel?> ReportBarPanel = new(() => new UniformGrid
    {
        Rows = 1,
    });

    /// <summary>
    /// Bars sit at the bottom of equal-width cells in the one-row grid, so the bound Height alone
    /// decides how far each bar rises from a shared baseline.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ReportBarTemplate = new((_, _) =>
    {
        var bar = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(1.5, 0, 1.5, 0),
            CornerRadius = new CornerRadius(3, 3, 0, 0),
        };
        bar.Bind(Layoutable.HeightProperty, new Binding("Height"));
        // Tone is turned into a brush by ReportBarBrushConverter, so the item supplies a tone
        // value rather than a colour.
        bar.Bind(Border.BackgroundProperty, new Binding("Tone") { Converter = ReportBarBrushConverter.Instance });
        return bar;
    });

    // ---------- Share bar: horizontal segments ----------
    internal static readonly FuncTemplate<Panel?> ShareBarPanel = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 0.6,
    });

    internal static readonly FuncDataTemplate<object> ShareBarTemplate = new((_, _) =>
    {
        // Segments share a fixed 10-pixel height, while BarWidth sets each one's length, so the
        // view model must already scale widths to the space available.
        var seg = new Border { Height = 10 };
        seg.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        seg.Bind(Border.BackgroundProperty, new Binding("ColorHex") { Converter = HexBrushConverter.Instance });
        return seg;
    });

    // ---------- Share bar: legend (swatch + name + size, percentage on the right) ----------
    internal static readonly FuncTemplate<Panel?> ShareLegendPanel = new(() => new StackPanel
    {
        Spacing = 9,
    });

    internal static readonly FuncDataTemplate<object> ShareLegendTemplate = new((_, _) =>
    {
        var percent = MonoMutedText("PercentStr");
        // The dock is set before the percentage is added first, so it claims the right edge and
        // the row added last fills the remaining width.
        DockPanel.SetDock(percent, Dock.Right);

        var swatch = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("ColorHex") { Converter = HexBrushConverter.Instance });

        var label = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // A dynamic resource lets the label colour follow theme changes at runtime.
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AlvavanText"));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(swatch);
        row.Children.Add(label);
        row.Children.Add(MonoMutedText("SizeStr"));

        var dock = new DockPanel();
        dock.Children.Add(percent);
        dock.Children.Add(row);
        return dock;
    });

    /// <summary>
    /// Plain vertical stack with 6-pixel gaps, not tied to any single template here.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> SpacedListPanel = new(() => new StackPanel
    {
        Spacing = 6,
    });

    /// <summary>Buttons inside the templates take their commands from the window's DataContext.</summary>
    private static Binding WindowCommand(string command) => new("DataContext." + command)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
    };

    /// <summary>
    /// Shared by the legend's percentage and size texts, which get the mono and muted style
    /// classes; left-to-right flow keeps the numbers in order even inside right-to-left layouts.
    /// </summary>
    private static TextBlock MonoMutedText(string path)
    {
        var text = new TextBlock
        {
            FontSize = 11,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Classes.Add("mono");
        text.Classes.Add("muted");
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
