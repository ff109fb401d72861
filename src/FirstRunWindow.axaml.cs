/*
 * Window behaviour for the first-run screen: pressing the header drags the window, one button
 * minimizes it, and closing goes through the view model's skip command when a FirstRunViewModel is
 * bound, else closes directly.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class FirstRunWindow : Window
{
    public FirstRunWindow()
    {
        InitializeComponent();
        Services.ScrollBarTrackPaging.Attach(this);
    }

    private void HeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the move drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void MinimizeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void CloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without that view model, the window simply closes.
        if (DataContext is FirstRunViewModel vm)
            vm.SkipCommand.Execute(null);
        else
            Close();
    }
}
