using System.Globalization;
using Avalonia.Data.Converters;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

/// <summary>
/// A download status in the interface language. Bound to the status and the window's string table
/// (<c>T</c>), so the label follows a language switch as well as a status change.
/// </summary>
public sealed class StatusLabelConverter : IMultiValueConverter
{
    public static readonly StatusLabelConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var status = values.Count > 0 ? values[0] as string ?? "" : "";
        // Until both bindings have a value the raw status shows.
        return values.Count > 1 && values[1] is UiStrings t ? t.StatusLabel(status) : status;
    }
}
