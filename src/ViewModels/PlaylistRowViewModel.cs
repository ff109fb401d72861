using System;
using System.Globalization;
using Avalonia.Media;
using Alvavan.UI.Models;

namespace Alvavan.UI.ViewModels;

/// <summary>One video row in the playlist modal's list: check box, index, title,
/// duration, with the per-row tone colour and the unavailable-row opacity.</summary>
public sealed class PlaylistRowViewModel : ViewModelBase
{
    /// <summary>Ten muted palette tones, cycled by index.</summary>
    private static readonly string[] Tones =
        { "#2f4a8a", "#3b3f6b", "#1f5f6e", "#5a3d7a", "#2c5c46",
          "#6b3c3c", "#3d4f77", "#2a4d6b", "#4a3a6e", "#245a5a" };

    private readonly Action _changed;
    private bool _isChecked;
    private RelayCommand? _toggle;

    public PlaylistRowViewModel(PlaylistEntryDto entry, int indexWidth, string untitled, Action changed)
    {
        Index = entry.Index;
        Url = entry.Url ?? "";
        // A row without a URL is unavailable even when the entry says available.
        IsAvailable = entry.Available && Url.Length > 0;
        Title = string.IsNullOrWhiteSpace(entry.Title) ? untitled : entry.Title.Trim();
        DurationSecs = entry.DurationSecs;
        // Index 7 with width 3 gives "007"; longer numbers are not cut.
        IndexText = entry.Index.ToString(CultureInfo.InvariantCulture).PadLeft(indexWidth, '0');
        DurationText = entry.DurationSecs is { } d ? Clock(d) : "";
        // Adding Length - 1 rather than subtracting 1 avoids uint underflow at index 0. Index 1
        // takes tone 0, 10 takes tone 9, 11 wraps to 0, and 0 takes tone 9.
        Tone = IsAvailable ? new SolidColorBrush(Color.Parse(Tones[(int)((entry.Index + Tones.Length - 1) % Tones.Length)])) : null;
        // Assigned to the field so no change callback fires during construction.
        _isChecked = IsAvailable; // available rows default ticked
        _changed = changed;
    }

    public uint Index { get; }

    /// <summary>The row's video URL; empty when the entry has none.</summary>
    public string Url { get; }
    public string Title { get; }
    /// <summary>Exact seconds. Null when the row has no duration.</summary>
    public ulong? DurationSecs { get; }
    public string IndexText { get; }
    public string DurationText { get; }
    public bool IsAvailable { get; }
    public bool IsUnavailable => !IsAvailable;
    /// <summary>The row's index-dot tone — null on unavailable rows.</summary>
    public IBrush? Tone { get; }
    public bool HasTone => Tone is not null;
    public double RowOpacity => IsAvailable ? 1 : 0.55;

    public bool IsChecked
    {
        get => _isChecked;
        // Unavailable rows can never be ticked. The callback runs only when Set reports a change.
        set { if (Set(ref _isChecked, value && IsAvailable)) _changed?.Invoke(); }
    }

    public RelayCommand ToggleCommand => _toggle ??= new RelayCommand(
        () => IsChecked = !IsChecked, () => IsAvailable);

    private static string Clock(ulong secs)
    {
        var h = secs / 3600;
        var m = secs % 3600 / 60;
        var s = secs % 60;
        // 3725 gives "1:02:05" and 65 gives "01:05". Minutes stay two digits under an hour.
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }
}
