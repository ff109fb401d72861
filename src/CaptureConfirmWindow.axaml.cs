/*
 * Window code-behind for capture confirmation: the browse button hands off to the bound view
 * model, and the window implements IFolderPicker by opening the platform folder dialog.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class CaptureConfirmWindow : Window, IFolderPicker
{
    public CaptureConfirmWindow()
    {
        InitializeComponent();
        ScrollBarTrackPaging.Attach(this);
    }

    /// <summary>
    /// Null while DataContext is unset or holds another type, so each use below checks for it.
    /// </summary>
    private CaptureConfirmViewModel? ViewModel => DataContext as CaptureConfirmViewModel;

    // The platform folder picker behind the view model's browse flow.
    public async Task<string?> PickFolderAsync()
    {
        // Uses the fallback title "Save as" when no view model is bound.
        var opts = new FolderPickerOpenOptions { Title = ViewModel?.T.CapSaveAs ?? "Save as", AllowMultiple = false };
        var folders = await StorageProvider.OpenFolderPickerAsync(opts);
        // Yields null when the dialog is cancelled or the folder has no local file-system path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    private async void PickFolderClicked(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null) await ViewModel.PickFolderAsync();
    }

    // Drag the window by the top padded header band.
    private void HeaderPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only the left button starts a move, so other buttons leave the header alone.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
