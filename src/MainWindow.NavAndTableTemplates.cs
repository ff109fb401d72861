/*
 * Builds, in code rather than markup, the Avalonia templates for the window's navigation lists and
 * its download table. Both nav item templates share one button shell. Its "active" class follows
 * IsActive, its command is SetViewCommand on the window's DataContext, and its command parameter
 * is the item's Key. Its content docks an icon on the left, a count on the right and the label in
 * between. The plain variant strokes its icon with the AlvavanMuted dynamic resource, while the
 * dot variant uses the item's Dot value and is shorter with smaller text. The download table puts
 * an ItemsPresenter inside a ScrollViewer whose scroll bars never auto-hide.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Alvavan.UI.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Alvavan.UI;

public partial class MainWindow : Window,
    IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    // ── Navigation templates ──────────────────────────────────────────────
    private static readonly ITemplate<Panel?> NavItemsPanel =
        new FuncTemplate<Panel?>(CreateNavItemsPanel);

    /// <summary>
    /// The item and name scope arguments are ignored, so the button reads item data only through
    /// bindings on the DataContext it inherits.
    /// </summary>
    private static readonly IDataTemplate NavItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateNavButton());

    /// <summary>
    /// This reuses the same factory as NavItemsPanel, so each instantiation yields a fresh
    /// StackPanel with the same spacing.
    /// </summary>
    private static readonly ITemplate<Panel?> DotNavItemsPanel =
        new FuncTemplate<Panel?>(CreateNavItemsPanel);

    private static readonly IDataTemplate DotNavItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateDotNavButton());

    // ── Download table templates ──────────────────────────────────────────
    private static readonly IControlTemplate DownloadTableTemplate =
        new FuncControlTemplate<ItemsControl>(CreateDownloadTableScroll);

    /// <summary>
    /// A new panel is made per call because one panel instance can have only one parent presenter.
    /// </summary>
    private static readonly ITemplate<Panel?> DownloadTableItemsPanel =
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());

    private static Panel CreateNavItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority keeps the 4-pixel spacing as a default that a local value on the panel
        // can still override.
        panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
        return panel;
    }

    private static Button CreateNavButton()
    {
        var button = CreateNavButtonShell();

        var icon = new Path
        {
            StrokeThickness   = 1.7,
            Width             = 17,
            Height            = 17,
            Stretch           = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection     = FlowDirection.LeftToRight,
        };
        DockPanel.SetDock(icon, Dock.Left);
        // DynamicResourceExtension keeps the stroke in step with the resource when the theme's
        // AlvavanMuted value changes.
        icon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("AlvavanMuted"));
        icon.Bind(Path.DataProperty, new Binding("IconData"));

        button.Content = CreateNavContent(icon);
        return button;
    }

    private static Button CreateDotNavButton()
    {
        var button = CreateNavButtonShell();
        // These override the shell's defaults for the dot variant only.
        button.Height   = 36;
        button.FontSize = 12.5;

        var icon = new Path
        {
            StrokeThickness   = 1.55,
            StrokeJoin        = PenLineJoin.Round,
            StrokeLineCap     = PenLineCap.Round,
            Width             = 17,
            Height            = 17,
            Stretch           = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection     = FlowDirection.LeftToRight,
        };
        DockPanel.SetDock(icon, Dock.Left);
        // The stroke comes from each item's Dot value, so every entry can draw its icon in its own
        // brush.
        icon.Bind(Shape.StrokeProperty, new Binding("Dot"));
        icon.Bind(Path.DataProperty, new Binding("IconData"));

        button.Content = CreateNavContent(icon);
        return button;
    }

    private static Button CreateNavButtonShell()
    {
        var button = new Button();
        button.Classes.Add("nav");
        // BindClass adds or removes the "active" class whenever IsActive changes.
        button.BindClass("active", new Binding("IsActive"), null);
        // The button's own DataContext is the nav item, so the path climbs to the Window ancestor
        // and reads the command from that window's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SetViewCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Key"));
        return button;
    }

    private static DockPanel CreateNavContent(Path icon)
    {
        var dock = new DockPanel();
        // Order matters here: DockPanel fills the remaining space with its last child, so the
        // label added last takes the width between the icon and the count.
        dock.Children.Add(icon);

        var count = new TextBlock
        {
            FontSize          = 11,
            FontWeight        = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(count, Dock.Right);
        count.Classes.Add("mono");
        count.Classes.Add("muted");
        count.Bind(TextBlock.TextProperty, new Binding("CountStr"));
        dock.Children.Add(count);

        var label = new TextBlock
        {
            Margin            = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        dock.Children.Add(label);

        return dock;
    }

    private static Control CreateDownloadTableScroll(ItemsControl list, INameScope scope)
    {
        var scroll = new ScrollViewer { Name = "DownloadTableScroll" };
        // Registering the name in the template scope lets code find the scroll viewer by name
        // after the template is applied.
        scope.Register("DownloadTableScroll", scroll);
        scroll.Classes.Add("download-table");
        scroll.SetValue(TemplatedControl.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
        // With this off, moving focus to a row does not scroll the table.
        scroll.SetValue(ScrollViewer.BringIntoViewOnFocusChangeProperty, false, BindingPriority.Template);
        scroll.SetValue(ScrollViewer.AllowAutoHideProperty, false, BindingPriority.Template);
        scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Visible, BindingPriority.Template);
        scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Visible, BindingPriority.Template);

        var presenter = new ItemsPresenter();
        scroll.Content = presenter;
        // ItemsControl looks for an ItemsPresenter named PART_ItemsPresenter in its template to
        // host the generated rows.
        presenter.Name = "PART_ItemsPresenter";
        scope.Register("PART_ItemsPresenter", presenter);
        // Bound at template priority to the control's ItemsPanel, so the presenter uses the
        // VirtualizingStackPanel from DownloadTableItemsPanel and only rows in view are realized.
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, list.GetObservable(ItemsControl.ItemsPanelProperty), BindingPriority.Template);

        return scroll;
    }
}
