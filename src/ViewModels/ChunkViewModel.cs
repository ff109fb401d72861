using Avalonia.Media;

namespace Alvavan.UI.ViewModels;

/// <summary>One chunk of the segmented progress bar.</summary>
public sealed class ChunkViewModel
{
    private static readonly IBrush Track = Brush.Parse("#14FFFFFF");

    public ChunkViewModel(string? colorHex, double fill, double dim = 1)
    {
        if (colorHex is null)
        {
            Fill = Track;
            FillOpacity = 1; // The track supplies its own opacity.
        }
        else
        {
            Fill = Brush.Parse(colorHex);
            // fill above 1 counts as 1: fill 0 gives 0.35 and fill 0.5 gives 0.675, each then
            // multiplied by dim.
            FillOpacity = (0.35 + (Math.Min(1, fill) * 0.65)) * dim;
        }
    }

    public IBrush Fill { get; }
    public double FillOpacity { get; }
}
