/*
 * Provides a standalone window for entering a URL, driven by a shared main view model. While the
 * model is the DataContext, the window subscribes to its events, and it unsubscribes when the
 * DataContext changes or the window closes. It focuses and selects the URL box when text is
 * prefilled from the clipboard, and it closes itself when the model's visibility flag turns false.
 * A user-initiated close runs the model's close command instead, and a flag stops a model-driven
 * close from running that command again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Alvavan.UI
{
    public partial class AddUrlWindow : Window
    {
        private MainWindowViewModel? _viewModel;
        /// <summary>
        /// Set just before a model-triggered Close so the Closing handler skips the close command.
        /// </summary>
        private bool _closingFromViewModel = false;

        public AddUrlWindow()
        {
            InitializeComponent();
            ScrollBarTrackPaging.Attach(this);
            DataContextChanged += (_, _) => AttachViewModel(DataContext as MainWindowViewModel);
            // Posted at Input priority so focus is requested after opening finishes.
            Opened += (_, _) => Dispatcher.UIThread.Post(() => UrlTextBox.Focus(), DispatcherPriority.Input);
            Closing += (_, _) =>
            {
                if (!_closingFromViewModel && _viewModel?.IsStandaloneAddUrlVisible == true)
                    _viewModel.CloseStandaloneAddUrlCommand.Execute(null);
            };
            // Detaching on close removes the subscriptions so the model no longer calls into a
            // closed window.
            Closed += (_, _) => AttachViewModel(null);
        }

        private void AttachViewModel(MainWindowViewModel? viewModel)
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.AddUrlPrefilledFromClipboard -= OnAddUrlPrefilled;
            }
            _viewModel = viewModel;
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                // Fills the reader only when none is set, and returns a completed null result when
                // Clipboard is null.
                _viewModel.ClipboardReader ??= () => Clipboard?.GetTextAsync() ?? Task.FromResult<string?>(null);
                _viewModel.AddUrlPrefilledFromClipboard += OnAddUrlPrefilled;
            }
        }

        private void OnAddUrlPrefilled()
            => Dispatcher.UIThread.Post(() =>
            {
                // Does nothing if the prefill arrives while the window is hidden.
                if (IsVisible)
                {
                    UrlTextBox.Focus();
                    UrlTextBox.SelectAll();
                }
            }, DispatcherPriority.Input);

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.IsStandaloneAddUrlVisible)
                && _viewModel?.IsStandaloneAddUrlVisible == false)
                Dispatcher.UIThread.Post(() =>
                {
                    _closingFromViewModel = true;
                    Close();
                });
        }

        private void HeaderPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(this);
            // Only a left-button press starts dragging the window by its header.
            if (point.Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }
    }
}
