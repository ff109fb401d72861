using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Alvavan.UI.Services;

namespace Alvavan.UI;

/// <summary>The background of a file-type badge ("MP4", "ZIP"), coloured by the file's category
/// with the usage report's category colours.</summary>
public sealed class ExtBadgeBrushConverter : IValueConverter
{
    public static readonly ExtBadgeBrushConverter Instance = new();

    private static readonly IBrush Other = Brush.Parse("#8b93ab");

    private static readonly Dictionary<string, IBrush> ByCategory = new()
    {
        ["video"] = Brush.Parse("#e23b6e"),
        ["programs"] = Brush.Parse("#3b6ef5"),
        ["compressed"] = Brush.Parse("#e0902a"),
        ["music"] = Brush.Parse("#16b4c8"),
        ["documents"] = Brush.Parse("#e2483b"),
        ["pictures"] = Brush.Parse("#1fae63"),
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var badge = value as string ?? "";
        // "VID" is the progress window's badge for a media download without a format label.
        var category = badge == "VID" ? "video" : Formatting.Category("x." + badge);
        return ByCategory.GetValueOrDefault(category, Other);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A "#rrggbb" (or "#aarrggbb") string as a brush; no brush for anything else.</summary>
public sealed class HexBrushConverter : IValueConverter
{
    public static readonly HexBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string hex && Color.TryParse(hex, out var color) ? new SolidColorBrush(color) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>The queue-number colour of a row: the accent while the download is unfinished, muted
/// once it is done.</summary>
public sealed class QueueNumberBrushConverter : IValueConverter
{
    public static readonly QueueNumberBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true
            ? ThemeBrush.Get("AlvavanAccent", "#3b6ef5")
            : ThemeBrush.Get("AlvavanMuted", "#8b93ab");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A usage-report bar's colour by its tone: "today" teal, "peak" muted grey, any other
/// day the accent.</summary>
public sealed class ReportBarBrushConverter : IValueConverter
{
    public static readonly ReportBarBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "today" => ThemeBrush.Get("AlvavanAccent2", "#16b4c8"),
        "peak" => ThemeBrush.Get("AlvavanMuted", "#8b93ab"),
        _ => ThemeBrush.Get("AlvavanAccent", "#3b6ef5"),
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>True when the bound value is not null (an icon that exists shows its image).</summary>
public sealed class NotNullConverter : IValueConverter
{
    public static readonly NotNullConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A brush of the application's theme (App.axaml), for the theme in force; the given
/// colour when there is no application (tests).</summary>
internal static class ThemeBrush
{
    public static IBrush Get(string key, string fallback)
    {
        var app = Application.Current;
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var resource) && resource is IBrush brush)
            return brush;
        return Brush.Parse(fallback);
    }
}
