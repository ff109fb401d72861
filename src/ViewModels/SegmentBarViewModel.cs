/*
 * Turns one segment summary into display values for a bar: a fill height scaled to a fixed track,
 * star-weighted grid lengths splitting filled and remaining space, a status color and localized
 * labels. The constructor copies index, percent and status from the DTO and builds both label
 * strings once; the other properties are computed from those fields on each read.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public sealed class SegmentBarViewModel
{
    public long Index { get; }
    public double Percent { get; }
    public string Status { get; }
    public string ConnLabel { get; }
    public string PercentStr { get; }

    public string Label => (Index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Scales the percent onto the 42-unit track, e.g. 50 percent gives 21.
    /// </summary>
    public double BarHeight => Percent / 100d * TrackHeight;

    /// <summary>
    /// Math.Max keeps both star weights above zero, so at 100 percent RestStar becomes 0.0001
    /// instead of 0.
    /// </summary>
    public GridLength FillStar => new(Math.Max(0.0001, Percent), GridUnitType.Star);
    public GridLength RestStar => new(Math.Max(0.0001, 100 - Percent), GridUnitType.Star);

    public IBrush Fill => Status switch
    {
        "completed" => Brush.Parse("#1fae63"),
        "paused" => Brush.Parse("#df900c"),
        "failed" => Brush.Parse("#e23b4e"),
        _ => Brush.Parse("#3b6ef5"),
    };

    private const double TrackHeight = 42d;

    public SegmentBarViewModel(SegmentSummaryDto dto, string connLabel)
    {
        Index = dto.SegmentIndex;
        Percent = dto.Percent;
        Status = dto.Status;
        var number = UiCulture.Digits((Index + 1).ToString(CultureInfo.InvariantCulture));
        // A one-character ASCII label gets the 1-based number appended directly, e.g. "C" and
        // segment index 2 give "C3". Any other label gets a space before the number.
        ConnLabel = connLabel.Length == 1 && connLabel[0] < 128 ? connLabel + number : connLabel + " " + number;
        PercentStr = UiCulture.Digits($"{(int)Math.Round(Percent)}%");
    }
}
