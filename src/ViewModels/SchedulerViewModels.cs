using System.Globalization;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>The scheduler's start modes: start the queue now, or run it in the daily window.</summary>
public static class SchedMode
{
    public const string Now = "now";
    /// <summary>The stored default; unknown stored values read as this.</summary>
    public const string Schedule = "schedule";
}

/// <summary>What runs once the queue has drained.</summary>
public static class SchedWhenDone
{
    /// <summary>The stored default; unknown stored values read as this.</summary>
    public const string Nothing = "nothing";
    public const string Sleep = "sleep";
    public const string Shutdown = "shutdown";
}

/// <summary>
/// One weekday chip. <see cref="Bit"/> is the day's bit in the days mask (not its display
/// position), so a toggle changes the right bit in either week layout.
/// </summary>
public sealed record SchedDayChipViewModel(string Label, int Bit, bool IsOn);

/// <summary>One days preset chip; <see cref="Key"/> ("end", "week", "all") is what the command receives.</summary>
public sealed record SchedPresetViewModel(string Label, string Key, bool IsOn);

/// <summary>
/// One row of the scheduler page's queue: the download, its 1-based place in the queue order,
/// whether it can move up or down, and whether the running queue is serving it now.
/// </summary>
public sealed class SchedulerQueueRowViewModel
{
    public SchedulerQueueRowViewModel(
        DownloadItemViewModel row, int position, bool canMoveUp, bool canMoveDown, bool isActiveSlot)
    {
        Row = row;
        NumberStr = UiCulture.Digits(position.ToString(CultureInfo.InvariantCulture));
        CanUp = canMoveUp;
        CanDown = canMoveDown;
        IsActiveSlot = isActiveSlot;
    }

    public DownloadItemViewModel Row { get; }

    /// <summary>The position in the UI language's digits.</summary>
    public string NumberStr { get; }

    public bool CanUp { get; }

    public bool CanDown { get; }

    public bool IsActiveSlot { get; }

    /// <summary>
    /// A running download leaves the queue by being paused, so the drop never deletes a file that
    /// is being written; any other row is removed. Read at drop time, so it follows the row's
    /// current status.
    /// </summary>
    public bool DropPauses => Row.IsDownloading;

    /// <summary>Every unfinished row can leave the queue, one way or the other.</summary>
    public bool CanDrop => true;
}

/// <summary>One daemon scheduler task in the task list: what it does, when, and whether it is on.</summary>
public sealed class SchedulerTaskItemViewModel
{
    public SchedulerTaskItemViewModel(SchedulerTaskDto task)
    {
        Id = task.Id;
        Action = task.Action;
        Enabled = task.Enabled;
        RepeatDaily = task.RepeatDaily;
        // A daily task is shown by its time of day; a one-off task by its date and time. Both in
        // local time and the UI language's digits.
        var local = DateTimeOffset.FromUnixTimeMilliseconds(task.RunAt).ToLocalTime();
        RunAtStr = UiCulture.Digits(local.ToString(RepeatDaily ? "HH:mm" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
    }

    public ulong Id { get; }

    /// <summary>"start_queue" or "pause_active".</summary>
    public string Action { get; }

    /// <summary>Selects the start-queue label over the pause-active one.</summary>
    public bool IsStartQueue => Action == "start_queue";

    public bool Enabled { get; }

    public bool RepeatDaily { get; }

    public string RunAtStr { get; }
}
