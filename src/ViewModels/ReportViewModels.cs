/*
 * Three immutable records hold report display values for chart bars, size categories and ranked
 * top files, mostly as preformatted strings.
 */
namespace Alvavan.UI.ViewModels;

public sealed record ReportBarViewModel(double Height, string Tone);

public sealed record ReportCategoryViewModel(string Label, string SizeStr, string PercentStr, string ColorHex, double BarWidth);

public sealed record ReportTopFileViewModel(string RankStr, string Badge, string Filename, string DateStr, string SizeStr);
