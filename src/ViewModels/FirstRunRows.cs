using Avalonia.Media;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>One row in the first-run setup circles diagram.</summary>
public sealed record FirstRunStep(
    string Number,
    string Label,
    bool IsDone,
    bool IsNotDone,
    IBrush RowBg,
    IBrush LabelFg,
    IBrush CircleBg,
    IBrush CircleFg,
    IBrush CircleBorder);

/// <summary>One row in the Verify-and-Protect checklist.</summary>
public sealed record VerifyRow(string Label, string Mark, IBrush MarkBrush);
