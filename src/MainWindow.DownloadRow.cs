/*
 * Builds the control tree for one row of the download list in code: a button whose content stacks
 * a grid of separator lines under a grid of cells, plus a context menu of commands. Relative
 * bindings such as "IsSelected" read the download the row is bound to. WindowBinding instead
 * reaches the window's DataContext for column widths, translations under T, and commands. Both
 * grids get the same columns from AddRowColumns, and each cell is placed by a fixed column index
 * into that layout. Names registered in nameScope let the caller look up the category menu item
 * and the three name badges.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Alvavan.UI.Controls;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    /// <summary>
    /// Sets the order of the bound data columns. AddRowColumns puts a 12px spacer before each one,
    /// so they land at grid indices 2 to 14: Name 2, Size 4, Status 6, Speed 8, Queue 10, Eta 12,
    /// Date 14. The cell builders and the separator loop hard-code those indices, so reordering or
    /// adding entries means updating them too.
    /// </summary>
    private static readonly string[] RowColumnLengths =
        { "NameLength", "SizeLength", "StatusLength", "SpeedLength", "QueueLength", "EtaLength", "DateLength" };

    // Download list row: context menu, column separators behind the cells, and the cells themselves.
    private Control BuildDownloadRow(INameScope nameScope)
    {
        // The row root is a Button. Its data context is the download item, which every plain
        // relative binding below reads.
        var row = new Button();
        row.Classes.Add("row");
        row.BindClass("selected", new Binding("IsSelected"), null);
        // Width follows the shared table width and alignment is Left, so each row takes that width
        // rather than stretching to the list's width.
        row.Bind(Layoutable.WidthProperty, WindowBinding("Columns.TableWidth"));
        row.HorizontalAlignment = HorizontalAlignment.Left;
        // Direct plus Bubble routing catches double taps raised on the row itself and ones
        // bubbling up from its cells.
        row.AddHandler(InputElement.DoubleTappedEvent, new EventHandler<TappedEventArgs>(RowDoubleTapped),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.ContextMenu = BuildRowMenu(nameScope);

        // Children of a Panel overlap. The separators are added first and the cells second, and
        // their ZIndex values of 0 and 1 keep the lines behind the cells.
        var content = new Panel();
        content.Children.Add(BuildRowSeparators());
        content.Children.Add(BuildRowCells(nameScope));
        row.Content = content;
        return row;
    }

    // Equivalent of $parent[Window].DataContext.<path>.
    private static Binding WindowBinding(string path) =>
        new("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
                Tree = TreeType.Logical,
            },
        };

    /// <summary>
    /// GetResourceObservable yields the resource for the key and pushes new values when it changes.
    /// Brushes bound this way follow theme switches without rebuilding the row.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    private static void AddRowColumns(Grid grid)
    {
        // Column 0 is 26px wide and holds the selection box. Each name then adds a 12px spacer and
        // a column whose width is bound to its Columns entry, giving 15 columns in all. The
        // separator grid and the cell grid both call this method, so their columns line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition(26, GridUnitType.Pixel));
        foreach (var name in RowColumnLengths)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
            var column = new ColumnDefinition();
            // A column definition is outside the logical tree, so the window is looked up from the grid.
            var width = WindowBinding("Columns." + name).Initiate(grid, ColumnDefinition.WidthProperty)!;
            // The binding was instanced against the grid, so applying it to the column makes the
            // column width track the window's value.
            BindingOperations.Apply(column, ColumnDefinition.WidthProperty, width, null);
            grid.ColumnDefinitions.Add(column);
        }
    }

    private static ContextMenu BuildRowMenu(INameScope nameScope)
    {
        var menu = new ContextMenu();
        menu.Classes.Add("compact");
        // The menu follows the window's FlowDirection, so it mirrors in a right-to-left window,
        // while the row's numeric cells stay pinned left-to-right.
        menu.Bind(Visual.FlowDirectionProperty, WindowBinding("FlowDirection"));

        // Each entry gives a translation key, a window command, and optionally a download flag
        // that enables or shows it. Entries without a flag stay enabled or visible.
        menu.Items.Add(RowMenuItem("CmResume", "AdvanceSelectedCommand", enabledPath: "CanContinue"));
        menu.Items.Add(RowMenuItem("CmPause", "PauseSelectedCommand", enabledPath: "IsDownloading"));
        menu.Items.Add(RowMenuItem("CmCancel", "CancelSelectedCommand", enabledPath: "IsUnfinished"));
        menu.Items.Add(new Separator());
        menu.Items.Add(RowMenuItem("CmRaise", "RaisePriorityCommand"));
        menu.Items.Add(RowMenuItem("CmLower", "LowerPriorityCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(RowMenuItem("CmOpenFile", "OpenFileCommand", enabledPath: "HasFileOnDisk"));
        // Verify hash is shown only for completed downloads and is enabled only while the file is
        // on disk.
        menu.Items.Add(RowMenuItem("CmVerifyHash", "VerifyHashCommand", enabledPath: "HasFileOnDisk", visiblePath: "IsCompleted"));
        menu.Items.Add(RowMenuItem("CmRedownload", "RedownloadCommand", visiblePath: "CanRedownload"));
        menu.Items.Add(RowMenuItem("CmRenewLink", "RenewLinkCommand", visiblePath: "CanRenewLink"));
        // The leading ! negates the bound flag, so this item is enabled only while the file is not
        // missing.
        menu.Items.Add(RowMenuItem("CmShowInFolder", "ShowInFolderCommand", enabledPath: "!IsFileMissing"));
        menu.Items.Add(RowMenuItem("CmCopyLink", "CopyLinkCommand"));
        menu.Items.Add(RowMenuItem("CmSitePass", "SitePasswordCommand", visiblePath: "IsArchiveFile"));
        menu.Items.Add(RowMenuItem("CmRename", "RenameSelectedCommand", enabledPath: "HasFileOnDisk"));
        menu.Items.Add(RowMenuItem("CmMove", "MoveSelectedCommand", enabledPath: "HasFileOnDisk"));

        var changeCategory = RowMenuItem("CmChangeCategory", "ChangeCategoryCommand");
        changeCategory.Name = "ChangeCategoryMenuItem";
        // The item is registered under a fixed name so code holding the scope can look it up by
        // name. Each call registers the same names, so one scope shared by two rows would receive
        // a name twice.
        nameScope.Register("ChangeCategoryMenuItem", changeCategory);
        menu.Items.Add(changeCategory);

        menu.Items.Add(RowMenuItem("SetSpeedLimit", "SetSpeedLimitCommand"));
        menu.Items.Add(RowMenuItem("CmRetryNow", "RetryNowCommand", visiblePath: "CanRetry"));
        menu.Items.Add(RowMenuItem("CmRetryPolicy", "RetryPolicyCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(RowMenuItem("CmRemove", "RemoveSelectedCommand"));
        menu.Items.Add(RowMenuItem("CmDetails", "ShowPropertiesCommand"));
        return menu;
    }

    // Header comes from the window's translations; the command runs on the row's download.
    private static MenuItem RowMenuItem(string header, string command, string? enabledPath = null, string? visiblePath = null)
    {
        var item = new MenuItem();
        // The header reads T.<header> from the window's data context; for example, "CmPause" reads
        // T.CmPause.
        item.Bind(MenuItem.HeaderProperty, WindowBinding("T." + header));
        // Visibility and enabled state are bound only when a path is given. Otherwise the item
        // keeps its defaults of visible and enabled.
        if (visiblePath != null) item.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        if (enabledPath != null) item.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        item.Bind(MenuItem.CommandProperty, WindowBinding(command));
        // A Binding with an empty path passes the item's own data context, which is the row's
        // download, as the command parameter. This tells the window-level command which download
        // to act on.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    // Thin vertical lines between the columns, drawn behind the row cells.
    private static Grid BuildRowSeparators()
    {
        // The horizontal margin of 20 matches the 20px side padding of the cell grid in
        // BuildRowCells, so both grids start at the same x and their columns align. Hit testing is
        // off, so clicks pass through to the row button.
        var grid = new Grid
        {
            Margin = new Thickness(20, 0, 20, 0),
            IsHitTestVisible = false,
            ZIndex = 0,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        AddRowColumns(grid);
        // Odd columns 3 to 13 are the spacers between data columns, which gives six lines, each
        // centred in its 12px gap. Spacer column 1, between the selection box and the name, gets
        // no line.
        for (var column = 3; column <= 13; column += 2)
        {
            var line = new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(line, column);
            BindResource(line, Border.BackgroundProperty, "AlvavanBorder");
            grid.Children.Add(line);
        }
        return grid;
    }

    private static Border BuildRowCells(INameScope nameScope)
    {
        // The outer border carries the selected class and the window's accent thickness. The inner
        // border adds the bottom divider and the padding that the separator grid mirrors with its
        // margin.
        var item = new Border();
        item.Classes.Add("rowitem");
        item.BindClass("selected", new Binding("IsSelected"), null);
        item.ZIndex = 1;
        item.Bind(Border.BorderThicknessProperty, WindowBinding("RowAccentThickness"));

        var inner = new Border();
        BindResource(inner, Border.BorderBrushProperty, "AlvavanBorder2");
        inner.BorderThickness = new Thickness(0, 0, 0, 1);
        inner.Padding = new Thickness(20, 5, 20, 5);
        item.Child = inner;

        var cells = new Grid();
        AddRowColumns(cells);
        inner.Child = cells;

        cells.Children.Add(BuildSelectionCell());
        cells.Children.Add(BuildNameCell(nameScope));

        // Size, Eta and the other numeric texts are pinned left-to-right so digits and units keep
        // their order inside a right-to-left window.
        var size = CellText(new Binding("SizeStr"), 12, "text2");
        Grid.SetColumn(size, 4);
        size.FlowDirection = FlowDirection.LeftToRight;
        size.HorizontalAlignment = HorizontalAlignment.Left;
        size.VerticalAlignment = VerticalAlignment.Center;
        cells.Children.Add(size);

        cells.Children.Add(BuildStatusCell());
        cells.Children.Add(BuildSpeedCell());

        var queue = CellText(new Binding("QStr"), 11.5);
        Grid.SetColumn(queue, 10);
        queue.FontWeight = FontWeight.SemiBold;
        // The queue number's colour comes from IsUnfinished through the converter rather than from
        // a style class.
        queue.Bind(TextBlock.ForegroundProperty, new Binding("IsUnfinished") { Converter = QueueNumberBrushConverter.Instance });
        queue.HorizontalAlignment = HorizontalAlignment.Center;
        queue.VerticalAlignment = VerticalAlignment.Center;
        cells.Children.Add(queue);

        var eta = CellText(new Binding("EtaStr"), 11.5, "muted");
        Grid.SetColumn(eta, 12);
        eta.FlowDirection = FlowDirection.LeftToRight;
        eta.HorizontalAlignment = HorizontalAlignment.Left;
        eta.VerticalAlignment = VerticalAlignment.Center;
        cells.Children.Add(eta);

        var date = CellText(new Binding("DateStr"), 11, "muted");
        Grid.SetColumn(date, 14);
        date.HorizontalAlignment = HorizontalAlignment.Left;
        date.VerticalAlignment = VerticalAlignment.Center;
        cells.Children.Add(date);

        return item;
    }

    private static Border BuildSelectionCell()
    {
        var check = new Polyline
        {
            Stretch = Stretch.None,
            Stroke = Brushes.White,
            StrokeThickness = 1.35,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        check.Bind(Visual.IsVisibleProperty, new Binding("IsChecked"));
        // With Stretch set to None, the three points are drawn at their own coordinates, a tick
        // about 6 by 4 units, centred in the box. The tick shows only while IsChecked is true.
        check.Points = new[] { new Point(0.675, 2.55), new Point(2.55, 4.425), new Point(5.925, 0.675) };

        var box = new Border { Child = check };
        box.Classes.Add("selbox");
        // The box carries the class "on" whenever IsChecked is true, which is the same flag that
        // shows the tick.
        box.BindClass("on", new Binding("IsChecked"), null);

        var cell = new Border { Child = box };
        Grid.SetColumn(cell, 0);
        cell.Classes.Add("selcell");
        return cell;
    }

    private static DockPanel BuildNameCell(INameScope nameScope)
    {
        var dock = new DockPanel();
        Grid.SetColumn(dock, 2);

        // File icon, or a coloured extension badge when there is none.
        var iconPanel = new Panel { Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(iconPanel, Dock.Left);

        var badgeText = new TextBlock
        {
            FontSize = 7.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.Classes.Add("mono");
        badgeText.Bind(TextBlock.TextProperty, new Binding("ExtBadge"));

        var extBadge = new Border { CornerRadius = new CornerRadius(7), Child = badgeText };
        // The badge and the icon overlap in the 26px panel. The negated and plain HasFileIcon
        // bindings make exactly one of them visible.
        extBadge.Bind(Visual.IsVisibleProperty, new Binding("!HasFileIcon"));
        // The badge background is chosen by the converter from the extension text itself.
        extBadge.Bind(Border.BackgroundProperty, new Binding("ExtBadge") { Converter = ExtBadgeBrushConverter.Instance });
        iconPanel.Children.Add(extBadge);

        var icon = new Image { Width = 26, Height = 26, Stretch = Stretch.Uniform };
        icon.Bind(Image.SourceProperty, new Binding("FileIcon"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("HasFileIcon"));
        RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.HighQuality);
        iconPanel.Children.Add(icon);
        dock.Children.Add(iconPanel);

        var warning = new Avalonia.Controls.Shapes.Path { Width = 12, Height = 11, Stretch = Stretch.Uniform };
        BindResource(warning, Shape.FillProperty, "AlvavanRed");
        // The shape is a triangle with a bar and a dot inside. It is stretched uniformly into the
        // 12 by 11 box and filled with the red resource.
        warning.Data = Geometry.Parse("M12 2 L23 21 L1 21 Z M11 9 L11 15 L13 15 L13 9 Z M11 17 L11 19 L13 19 L13 17 Z");
        // Badges dock Right in the order they are added, so the disguised badge sits at the far
        // right, then the AI badge, then the smart-search mark. The name stack is added last and
        // fills the space that remains.
        dock.Children.Add(NameBadge(nameScope, "DisguisedBadge", "IsDisguised", "AlvavanRedSoft",
            new Thickness(5, 2, 5, 2), new Binding("DisguisedTip"), warning));

        var aiText = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.SemiBold };
        aiText.Bind(TextBlock.TextProperty, WindowBinding("T.AiBadge"));
        BindResource(aiText, TextBlock.ForegroundProperty, "AlvavanAi");
        dock.Children.Add(NameBadge(nameScope, "AiBadge", "ShowAiBadge", "AlvavanAiSoft",
            new Thickness(6, 1, 6, 1), WindowBinding("T.AiBadgeTip"), aiText));

        var smartText = new TextBlock { Text = "✦", FontSize = 10.5, FontWeight = FontWeight.SemiBold };
        BindResource(smartText, TextBlock.ForegroundProperty, "AlvavanAi");
        dock.Children.Add(NameBadge(nameScope, "SmartSearchMark", "IsSmartMatch", "AlvavanAiSoft",
            new Thickness(5, 1, 5, 1), WindowBinding("T.SmartSearchTip"), smartText));

        var title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayFilename"));
        BindResource(title, TextBlock.ForegroundProperty, "AlvavanText");
        // Long names end in an ellipsis, and the tooltip shows the full name.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.FlowDirection = FlowDirection.LeftToRight;
        title.Bind(ToolTip.TipProperty, new Binding("DisplayFilename"));

        var chunks = new ChunkBar();
        chunks.Bind(ChunkBar.ChunksProperty, new Binding("RowChunks"));
        chunks.Height = 4;

        var nameStack = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
        };
        nameStack.Children.Add(title);
        nameStack.Children.Add(chunks);
        dock.Children.Add(nameStack);
        return dock;
    }

    private static StackPanel BuildStatusCell()
    {
        // Clipping cuts off chips that do not fit at the column edge instead of letting them draw
        // into the next column.
        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 6);

        var dot = new Ellipse { Width = 7, Height = 7 };
        // The dot always stays visible, while the label and the percent hide when ShowStatusText
        // is false.
        BindStatusClasses(dot);
        status.Children.Add(dot);

        var label = new TextBlock { FontSize = 12, FontWeight = FontWeight.Medium };
        label.Bind(Visual.IsVisibleProperty, new Binding("ShowStatusText"));
        BindStatusClasses(label);
        // The label text is computed from the status plus the window's translation object, so it
        // updates when either the status or the language changes.
        label.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Converter = StatusLabelConverter.Instance,
            Bindings = { new Binding("Status"), WindowBinding("T") },
        });
        status.Children.Add(label);

        var percent = CellText(new Binding("PctStr"), 11, "muted");
        percent.Bind(Visual.IsVisibleProperty, new Binding("ShowStatusText"));
        percent.FlowDirection = FlowDirection.LeftToRight;
        percent.VerticalAlignment = VerticalAlignment.Center;
        status.Children.Add(percent);

        // Amber chips appear beside the status for a pending retry or a missing file, each driven
        // by its own flag.
        status.Children.Add(RowChip("IsWaitingForRetry", "AlvavanAmberSoft", new Thickness(6, 1, 6, 1),
            ChipText(WindowBinding("T.StatusRetryWaiting"), "AlvavanAmber")));
        status.Children.Add(RowChip("IsFileMissing", "AlvavanAmberSoft", new Thickness(6, 1, 6, 1),
            ChipText(WindowBinding("T.StatusFileMissing"), "AlvavanAmber")));
        return status;
    }

    private static Panel BuildSpeedCell()
    {
        // The Panel overlays the speed text and the speed-limit chip at the left of the cell.
        // Which one shows depends on ShowSpeedValue and ShowSpeedLimitChip.
        var panel = new Panel { ClipToBounds = true };
        Grid.SetColumn(panel, 8);

        var speed = CellText(new Binding("SpeedStr"), 12);
        speed.Bind(Visual.IsVisibleProperty, new Binding("ShowSpeedValue"));
        BindResource(speed, TextBlock.ForegroundProperty, "AlvavanText");
        speed.FlowDirection = FlowDirection.LeftToRight;
        speed.HorizontalAlignment = HorizontalAlignment.Left;
        speed.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(speed);

        var limitText = ChipText(new Binding("SpeedLimitStr"), "AlvavanAccent");
        limitText.FlowDirection = FlowDirection.LeftToRight;
        var limitChip = RowChip("ShowSpeedLimitChip", "AlvavanAccentSoft", new Thickness(6, 1, 6, 1), limitText);
        limitChip.HorizontalAlignment = HorizontalAlignment.Left;
        limitChip.Bind(ToolTip.TipProperty, new Binding("SpeedLimitStr"));
        panel.Children.Add(limitChip);
        return panel;
    }

    private static void BindStatusClasses(StyledElement target)
    {
        // The dot and the label both receive this same set of classes, and each class is toggled
        // independently by its own flag.
        target.BindClass("st-downloading", new Binding("IsDownloading"), null);
        target.BindClass("st-completed", new Binding("ShowsCompleted"), null);
        target.BindClass("st-paused", new Binding("IsPaused"), null);
        target.BindClass("st-queued", new Binding("IsQueuedStatus"), null);
        target.BindClass("st-failed", new Binding("IsFailed"), null);
        target.BindClass("st-cancelled", new Binding("IsCancelled"), null);
    }

    private static TextBlock CellText(IBinding text, double fontSize, params string[] classes)
    {
        var block = new TextBlock();
        // Every cell text gets the mono class first, then any extra classes. An empty classes
        // array adds only mono.
        block.Classes.Add("mono");
        foreach (var cls in classes) block.Classes.Add(cls);
        block.Bind(TextBlock.TextProperty, text);
        block.FontSize = fontSize;
        return block;
    }

    private static TextBlock ChipText(IBinding text, string foregroundKey)
    {
        // Chip text uses a fixed 10.5 font size and a themed foreground, so it follows theme
        // changes like the chip background.
        var block = CellText(text, 10.5);
        BindResource(block, TextBlock.ForegroundProperty, foregroundKey);
        return block;
    }

    private static Border RowChip(string visiblePath, string backgroundKey, Thickness padding, Control child)
    {
        // This builds the shared pill: hidden unless the visiblePath flag is true, with a themed
        // background and a corner radius of 5.
        var chip = new Border();
        chip.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        chip.VerticalAlignment = VerticalAlignment.Center;
        BindResource(chip, Border.BackgroundProperty, backgroundKey);
        chip.CornerRadius = new CornerRadius(5);
        chip.Padding = padding;
        chip.Child = child;
        return chip;
    }

    private static Border NameBadge(INameScope nameScope, string name, string visiblePath, string backgroundKey,
        Thickness padding, IBinding tip, Control child)
    {
        // The badge starts as a plain chip, then gets a name registered in the scope. It is docked
        // Right with a 6px left gap from its neighbour and given its tooltip binding.
        var badge = RowChip(visiblePath, backgroundKey, padding, child);
        badge.Name = name;
        nameScope.Register(name, badge);
        DockPanel.SetDock(badge, Dock.Right);
        badge.Margin = new Thickness(6, 0, 0, 0);
        badge.Bind(ToolTip.TipProperty, tip);
        return badge;
    }
}
