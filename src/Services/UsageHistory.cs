namespace Alvavan.UI.Services;

/// <summary>
/// One download row, narrowed to the columns the usage and history screen reads.
/// </summary>
public readonly record struct UsageRow(
    string Status,
    long DownloadedBytes,
    string Filename,
    long CreatedAt,
    long? StartedAt,
    long? CompletedAt);

/// <summary>
/// One bar of the usage chart; `IsPeak` marks the tallest bar and `IsToday` the current one.
/// </summary>
public sealed record UsageBar(int Index, long Bytes, bool IsPeak, bool IsToday);

/// <summary>
/// One slot of the file-type stacked bar.
/// </summary>
public sealed record UsageCategory(string Key, long Bytes, int SharePercent, string ColorHex);

/// <summary>
/// CompletedAt is a plain long here, while UsageRow allows null, so a row needs a completion time
/// before it becomes a top file.
/// </summary>
public sealed record UsageTopFile(int Rank, string Filename, long Bytes, long CompletedAt);
