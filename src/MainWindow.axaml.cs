using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class MainWindow : Window, IWindowController, IFolderPicker, IFileSaver, ITextFileOpener
{
    public MainWindow()
    {
        InitializeComponent();
        // Templates built in C# by the MainWindow pieces go on the controls the layout declares.
        PlugTemplates();
        // Linux-only: strip native min/max so the shell is the border-less
        // caption; macOS/Windows keep native chrome.
        Alvavan.UI.Services.LinuxWindowChrome.Apply(this);
        // Links dropped as a text file are imported like pasted URLs.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnLinkFileDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnLinkFileDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DownloadsList.AddHandler(InputElement.PointerPressedEvent, DownloadsPointerPressed,
            RoutingStrategies.Bubble, handledEventsToo: true);
        // Capture the table's scroll viewer once its template is applied.
        DownloadsList.TemplateApplied += (_, e) =>
        {
            var sv = e.NameScope.Find<ScrollViewer>("DownloadTableScroll");
            // The null check covers a template without that part; the identity check keeps a
            // re-applied template with the same viewer from subscribing BodyScrollChanged twice.
            if (sv is null || sv == _tableScroll)
                return;
            _tableScroll = sv;
            sv.ScrollChanged += BodyScrollChanged;
        };
        // Wheel that hit a non-scrolling child (a row action button, the
        // shell border…) still reaches the table.
        AddHandler(InputElement.PointerWheelChangedEvent, ForwardStrayWheelToDownloadsTable,
            RoutingStrategies.Bubble);
        ScrollBarTrackPaging.Attach(this);
        // Wire the VM→View intent handlers once the VM lands in DataContext.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                // Handlers are added on every DataContext change, so a view model set more than
                // once gets duplicate subscriptions.
                vm.FocusSearchRequested += () => SearchBox.Focus();
                // The window is the text-file dialog's owner (ITextFileOpener).
                vm.TextFileOpener ??= this;
                // Read-only clipboard seam, used for the Add URL modal prefill.
                // Local on purpose: bootstrap stays platform-neutral.
                vm.ClipboardReader ??= () => Clipboard?.GetTextAsync() ?? Task.FromResult<string?>(null);
                vm.AddUrlPrefilledFromClipboard += () =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Skipped if the modal closed before the post ran.
                        if (AddUrlModalTextBox.IsVisible)
                        {
                            AddUrlModalTextBox.Focus();
                            AddUrlModalTextBox.SelectAll();
                        }
                    }, DispatcherPriority.Input);
            }
        };
        StartClipboardMonitor();
        // Always open the Settings modal at its center.
        SettingsModalCard.PropertyChanged += (_, e) =>
        {
            // Resetting the offset on each show undoes any earlier drag, so the card reopens at
            // its layout position.
            if (e.Property == IsVisibleProperty && e.NewValue is true
                && SettingsOffset is { } t)
            {
                t.X = 0;
                t.Y = 0;
            }
        };
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private TranslateTransform? SettingsOffset =>
        SettingsModalCard.RenderTransform as TranslateTransform;

    private bool _settingsDragging;
    private Point _settingsDragStart;
    private double _settingsDragOrigX, _settingsDragOrigY;

    private void SettingsDragStart(object? sender, PointerPressedEventArgs e)
    {
        // Without a TranslateTransform there is nothing to move, so the drag never starts.
        if (SettingsOffset is null)
            return;
        _settingsDragging = true;
        // The start point is window-relative so it stays stable while the card itself moves under
        // the pointer.
        _settingsDragStart = e.GetPosition(this);
        _settingsDragOrigX = SettingsOffset.X;
        _settingsDragOrigY = SettingsOffset.Y;
        // Capture keeps move events coming when the pointer leaves the card mid-drag.
        e.Pointer.Capture(sender as IInputElement);
    }

    private void SettingsDragMove(object? sender, PointerEventArgs e)
    {
        if (!_settingsDragging || SettingsOffset is null)
            return;
        var p = e.GetPosition(this);
        // Offset is origin plus total pointer delta, not accumulated steps: dragging 30 px right
        // from X 10 gives 40, before flow adjustment and clamping.
        SettingsOffset.X = _settingsDragOrigX + FlowAdjustedDx(p.X - _settingsDragStart.X);
        SettingsOffset.Y = _settingsDragOrigY + (p.Y - _settingsDragStart.Y);
        ClampModalOffset(SettingsOffset, SettingsModalCard);
    }

    private ColumnLayoutViewModel.Column _gripColumn;
    private double _gripStartX, _gripStartWidth;
    private bool _gripDragging;

    private DispatcherTimer? _notesScroll;
    private string? _lastClipboardText;
    private ScrollViewer? _tableScroll;
    private const double WheelRowStep = 48;
    private const double StripBelowTable = 40;
}
