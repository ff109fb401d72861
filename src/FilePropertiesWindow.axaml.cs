/*
 * Keeps this properties window and the view model's visibility flag in step both ways: closing the
 * window runs the view model's close command, and the flag turning false closes the window. The
 * window follows the view model's property changes whenever its data context changes and drops
 * that subscription once closed. A guard field stops a close that the view model started from
 * running the close command again.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class FilePropertiesWindow : Window
{
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// Set just before a close that the view model started, so the Closing handler skips the
    /// command.
    /// </summary>
    private bool _closingFromViewModel;

    public FilePropertiesWindow()
    {
        InitializeComponent();
        ScrollBarTrackPaging.Attach(this);

        DataContextChanged += (_, _) =>
        {
            AttachViewModel(DataContext as MainWindowViewModel);
        };

        Closing += (_, _) =>
        {
            if (!_closingFromViewModel
                && (_viewModel?.IsPropsWindowVisible ?? false))
            {
                _viewModel.ClosePropsCommand.Execute(null);
            }
        };
        Closed += (_, _) => AttachViewModel(null);
    }

    /// <summary>
    /// Unhooks the previous view model before hooking the new one, so this window listens to one
    /// view model at a time; passing null just detaches.
    /// </summary>
    private void AttachViewModel(MainWindowViewModel? viewModel)
    {
        if (_viewModel != null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = viewModel;
        if (_viewModel != null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsPropsWindowVisible)
            && _viewModel?.IsPropsWindowVisible == false)
        {
            // Posted so that Close runs on the UI thread after this notification has returned.
            Dispatcher.UIThread.Post(() =>
            {
                _closingFromViewModel = true;
                Close();
            });
        }
    }

    private void HeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on the header starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
