namespace Alvavan.UI.ViewModels;

/// <summary>One media-format option. Display is the combo face.</summary>
public sealed record MediaFormatChoice(string Display, string Selector, string Label)
{
    /// <summary>
    /// Controls that show items through ToString display only Display.
    /// </summary>
    public override string ToString() => Display;
}
