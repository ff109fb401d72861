/*
 * Loads the window's markup, attaches scroll bar track paging, and lets a left-button press on the
 * header move the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Alvavan.UI.Services;

namespace Alvavan.UI;

public partial class DownloadCompleteWindow : Window
{
    public DownloadCompleteWindow()
    {
        InitializeComponent();
        ScrollBarTrackPaging.Attach(this);
    }

    private void HeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses with any other button leave the window in place.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
