/*
 * Wraps a notification item for display, copying its kind, title and message once at construction,
 * keeping the dismiss command it is handed, and mapping the kind to an accent brush.
 */
using Avalonia.Media;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public sealed class NotificationItemViewModel : ViewModelBase
{
    public NotificationItemViewModel(NotificationItem item, RelayCommand dismissCommand)
    {
        Kind = item.Kind;
        Title = item.Title;
        Message = item.Message;
        DismissCommand = dismissCommand;
    }

    public NotificationKind Kind { get; }
    public string Title { get; }
    public string Message { get; }
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public RelayCommand DismissCommand { get; }
    /// <summary>
    /// Any kind other than success, warning or error gets the last colour, and each read parses a
    /// new brush.
    /// </summary>
    public IBrush Accent => Kind switch
    {
        NotificationKind.Success => Brush.Parse("#1fae63"),
        NotificationKind.Warning => Brush.Parse("#df900c"),
        NotificationKind.Error => Brush.Parse("#e23b4e"),
        _ => Brush.Parse("#3b6ef5"),
    };
}
