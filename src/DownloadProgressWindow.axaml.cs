/*
 * Sets up the download progress window by assigning list panels and item templates, attaching
 * scroll-bar track paging, and routing the view model's clipboard requests; pressing the header
 * moves the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class DownloadProgressWindow : Window
{
    public DownloadProgressWindow()
    {
        InitializeComponent();
        // Panels and item templates of DownloadProgressWindow.Templates.cs for the two lists.
        ChunksList.ItemsPanel = SegmentsPanelTemplate;
        ChunksList.ItemTemplate = SegmentTemplate;
        ConnectionsList.ItemsPanel = ConnectionsPanelTemplate;
        ConnectionsList.ItemTemplate = ConnectionRowTemplate;
        ScrollBarTrackPaging.Attach(this);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is DownloadProgressViewModel vm)
            {
                // When the window has no clipboard, the null-conditional call drops the request
                // instead of throwing.
                vm.ClipboardRequested += text => Clipboard?.SetTextAsync(text);
            }
        };
    }

    private void HeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
