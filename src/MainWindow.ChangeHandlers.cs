/*
 * Connects the window to its download table scroller, its view model and the settings card: the
 * table's scroll viewer gets the body scroll handler, a new view model gets window callbacks, and
 * showing the card resets its offset.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

/// <summary>
/// Handlers for the download table's applied template, a new data context and the settings card's visibility.
/// </summary>
public partial class MainWindow : Window
        , IWindowController
        , IFolderPicker, IFileSaver, ITextFileOpener
{
    private void OnDownloadsListTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        ScrollViewer? sv = e.NameScope.Find<ScrollViewer>("DownloadTableScroll");
        // Skips a missing viewer or one already hooked, so applying the template again never adds
        // the handler twice.
        if (sv is null || ReferenceEquals(sv, _tableScroll))
            return;
        _tableScroll = sv;
        sv.ScrollChanged += BodyScrollChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.FocusSearchRequested += () =>
            {
                SearchBox.Focus();
            };
            // Uses ??= so an opener or clipboard reader that is already set stays in place, and
            // with no clipboard the reader yields null.
            vm.TextFileOpener ??= this;
            vm.ClipboardReader ??= () => Clipboard is { } cb
                ? cb.GetTextAsync()
                : Task.FromResult<string?>(null);
            // Runs later on the UI thread at input priority, and focuses and selects the text only
            // if the modal text box is visible by then.
            vm.AddUrlPrefilledFromClipboard += () => Dispatcher.UIThread.Post(() =>
            {
                if (AddUrlModalTextBox.IsVisible)
                {
                    AddUrlModalTextBox.Focus();
                    AddUrlModalTextBox.SelectAll();
                }
            }, Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    private void OnSettingsCardPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty && e.NewValue is true
            && SettingsOffset is { } st)
        {
            // Reset to the open position for every fresh presentation.
            st.X = 0d;
            st.Y = 0d;
        }
    }
}
