/*
 * Holds the scheduler tab's state: an on switch, a mode ("now" or "schedule"), start and stop
 * minutes, a seven-bit day mask and a done-action. EnsureSchedulerViewState loads these fields
 * from UI settings once. Each command then follows the same order: load, change a field, persist,
 * raise notifications, then push the result to the daemon through ApplySchedulerTasksAsync. That
 * method keeps two named daily tasks in sync, one at a time behind a semaphore. The same partial
 * also runs queue controls (concurrency, suspend/resume, reordering by priority, drop), the
 * done-action that fires when the queue drains, add-URL submission, clearing completed rows, and
 * confirming or dismissing a capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Ignores any parameter that is not a task row, and reloads the task list after the delete so
    /// the view shows the daemon's current list.
    /// </summary>
    private async Task DeleteTaskAsync(object? parameter)
    {
        if (parameter is not SchedulerTaskItemViewModel task)
        {
            return;
        }

        await GuardAsync(() => _client.DeleteSchedulerTaskAsync(task.Id)).ConfigureAwait(false);
        await LoadSchedulerTasksAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Gives the mask bit indexes in display order. The first five entries form the workweek and
    /// the last two the weekend, so the Saturday-start order moves bits 5 and 6 to the front.
    /// </summary>
    private int[] SchedDayOrder => _langInfo.WeekStartsSaturday
        ? [5, 6, 0, 1, 2, 3, 4]
        : [0, 1, 2, 3, 4, 5, 6];

    /// <summary>
    /// With order [0..6] the first five bits give 1+2+4+8+16 = 31; with the Saturday order, bits
    /// 5,6,0,1,2 give 32+64+1+2+4 = 103.
    /// </summary>
    private int WorkweekMask => SchedDayOrder.Take(5).Aggregate(0, (m, bit) => m | (1 << bit));

    /// <summary>
    /// With order [0..6] this is 32+64 = 96; with the Saturday order, bits 3 and 4 give 8+16 = 24.
    /// </summary>
    private int WeekendMask => SchedDayOrder.Skip(5).Aggregate(0, (m, bit) => m | (1 << bit));

    /// <summary>
    /// Loads the fields only on the first call. Every command calls it before changing a field, so
    /// a change never lands on fields that were not loaded and then get overwritten by a later
    /// load.
    /// </summary>
    private void EnsureSchedulerViewState()
    {
        if (_schedViewLoaded)
        {
            return;
        }

        _schedViewLoaded = true;
        _schedEnabled = _uiSettings.SchedulerEnabled;
        // Unknown stored values fall back to "schedule", and _schedWhenDone likewise falls back to
        // "nothing". This keeps the string comparisons elsewhere limited to known values.
        _schedMode = _uiSettings.SchedulerMode == "now" ? "now" : "schedule";
        // Keeps minutes within one day, 0..1439: a stored 1500 becomes 1439 (23:59) and a negative
        // value becomes 0.
        _schedStartMin = Math.Clamp(_uiSettings.SchedulerStartMinutes, 0, 23 * 60 + 59);
        _schedStopMin = Math.Clamp(_uiSettings.SchedulerStopMinutes, 0, 23 * 60 + 59);
        // Masking with 0x7F keeps only the seven day bits, so a stored 0x80 becomes 0 and then
        // falls back to the workweek. The mask therefore always has at least one day set.
        _schedDaysMask = _uiSettings.SchedulerDaysMask & 0x7F;
        if (_schedDaysMask == 0)
        {
            _schedDaysMask = WorkweekMask;
        }
        _schedWhenDone = _uiSettings.SchedulerWhenDone is "sleep" or "shutdown" ? _uiSettings.SchedulerWhenDone : "nothing";
        RaiseSchedulerViewState();
    }

    /// <summary>
    /// Replaces _uiSettings with a copy that carries the current field values, then saves it.
    /// Commands call this before raising and applying, so the saved settings and the daemon tasks
    /// follow the same values.
    /// </summary>
    private void PersistSchedulerViewState()
    {
        _uiSettings = _uiSettings with
        {
            SchedulerEnabled = _schedEnabled,
            SchedulerMode = _schedMode,
            SchedulerStartMinutes = _schedStartMin,
            SchedulerStopMinutes = _schedStopMin,
            SchedulerDaysMask = _schedDaysMask,
            SchedulerWhenDone = _schedWhenDone
        };
        _uiSettingsStore.Save(_uiSettings);
    }

    /// <summary>
    /// One field change affects several derived properties; for example, a day-mask change alters
    /// SchedDays, SchedPresets and SchedSummaryText. So commands raise the whole set rather than
    /// tracking which properties depend on which field.
    /// </summary>
    private void RaiseSchedulerViewState()
    {
        Raise(nameof(SchedulerEnabled));
        Raise(nameof(SchedulerModeIsNow));
        Raise(nameof(SchedulerModeIsSched));
        Raise(nameof(SchedulerShowsTimes));
        Raise(nameof(SchedStartStr));
        Raise(nameof(SchedStopStr));
        Raise(nameof(SchedStartText));
        Raise(nameof(SchedStopText));
        Raise(nameof(SchedDays));
        Raise(nameof(SchedPresets));
        Raise(nameof(WhenDoneIsNothing));
        Raise(nameof(WhenDoneIsSleep));
        Raise(nameof(WhenDoneIsShutdown));
        Raise(nameof(SchedSummaryText));
    }

    public bool SchedulerEnabled => _schedEnabled;

    public bool SchedulerModeIsNow => _schedMode == "now";

    public bool SchedulerModeIsSched => _schedMode == "schedule";

    /// <summary>The start/stop rows only appear while this is on — "now"
    /// has no times to show, and neither does the off state.</summary>
    public bool SchedulerShowsTimes => _schedEnabled && _schedMode == "schedule";

    /// <summary>
    /// 450 minutes gives "07:30" (450/60 = 7, 450%60 = 30), which is then passed through
    /// UiCulture.Digits.
    /// </summary>
    private static string FormatClock(int minutes) =>
        UiCulture.Digits($"{minutes / 60:00}:{minutes % 60:00}");

    public string SchedStartStr => FormatClock(_schedStartMin);

    public string SchedStopStr => FormatClock(_schedStopMin);

    /// <summary>Reads one typed clock value into minutes past midnight. Accepts
    /// Western, Eastern Arabic and Persian digits with ':' or '.' (Arabic's
    /// "٧.٣٠"); minutes are optional ("7" → 07:00).</summary>
    public static int? ParseClock(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Maps each character to ASCII digits or ':'. Whitespace is dropped and any other
        // character rejects the whole input, so "٧.٣٠" becomes "7:30".
        var normalized = new StringBuilder(text.Length);
        foreach (var ch in text.Trim())
        {
            if (ch is >= '0' and <= '9')
            {
                normalized.Append(ch);
            }
            else if (ch is >= '\u0660' and <= '\u0669')
            {
                normalized.Append((char)('0' + (ch - '\u0660')));
            }
            else if (ch is >= '\u06F0' and <= '\u06F9')
            {
                normalized.Append((char)('0' + (ch - '\u06F0')));
            }
            else if (ch is '.' or ':' or '\uFF1A')
            {
                normalized.Append(':');
            }
            else if (!char.IsWhiteSpace(ch))
            {
                return null;
            }
        }

        var parts = normalized.ToString().Split(':');
        // Rejects more than one separator ("7:30:00") and a missing hour (":30").
        if (parts.Length is > 2 or 0 || parts[0].Length == 0)
        {
            return null;
        }

        // NumberStyles.None allows only digits. A value too large for int fails to parse, so the
        // method returns null.
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var hour))
        {
            return null;
        }

        var minute = 0;
        // An empty minute part ("7:") leaves minute at 0, so "7:" and "7" both give 420. "7:5"
        // gives 425.
        if (parts.Length == 2 && parts[1].Length > 0 &&
            !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out minute))
        {
            return null;
        }

        // "24:00" and "7:75" fall outside the ranges and return null. "23:59" gives 1439.
        return hour is < 0 or > 23 || minute is < 0 or > 59 ? null : hour * 60 + minute;
    }

    /// <summary>Two-way form for the start field — the typed value is parsed on
    /// each keystroke; a change rewrites the schedule.</summary>
    public string SchedStartText
    {
        get => SchedStartStr;
        set => CommitTypedTime(value, isStart: true);
    }

    public string SchedStopText
    {
        get => SchedStopStr;
        set => CommitTypedTime(value, isStart: false);
    }

    /// <summary>
    /// Only a valid value that differs from the stored one changes state and reaches the daemon. In
    /// every other case the text property is raised again so the field shows the stored formatted
    /// time. For example, typing "7" while start is 07:00 redisplays "07:00".
    /// </summary>
    private void CommitTypedTime(string? text, bool isStart)
    {
        EnsureSchedulerViewState();
        var current = isStart ? _schedStartMin : _schedStopMin;
        var parsed = ParseClock(text);
        if (parsed is { } minutes && minutes != current)
        {
            if (isStart)
            {
                _schedStartMin = minutes;
            }
            else
            {
                _schedStopMin = minutes;
            }
            PersistSchedulerViewState();
            RaiseSchedulerViewState();
            // The task is discarded. ApplySchedulerTasksAsync reports daemon errors itself, and
            // its gate orders overlapping calls.
            _ = ApplySchedulerTasksAsync();
            return;
        }

        Raise(isStart ? nameof(SchedStartText) : nameof(SchedStopText));
    }

    public bool WhenDoneIsNothing => _schedWhenDone == "nothing";

    public bool WhenDoneIsSleep => _schedWhenDone == "sleep";

    public bool WhenDoneIsShutdown => _schedWhenDone == "shutdown";

    /// <summary>
    /// Builds a new list on each read. Label i pairs with bit order[i], so both labels and bits
    /// follow display order, and each chip is checked when its bit is set in the mask.
    /// </summary>
    public IReadOnlyList<SchedDayChipViewModel> SchedDays
    {
        get
        {
            var labels = T.ScDayLabels;
            var order = SchedDayOrder;
            var list = new List<SchedDayChipViewModel>(7);
            for (var i = 0; i < 7; i++)
            {
                list.Add(new SchedDayChipViewModel(labels[i], order[i], (_schedDaysMask & (1 << order[i])) != 0));
            }
            return list;
        }
    }

    /// <summary>
    /// With order [0..6], mask 31 gives "week", 96 gives "end", 127 gives "all", and 31|32 = 63
    /// gives "custom".
    /// </summary>
    public string SchedPresetKey => _schedDaysMask switch
    {
        127 => "all",
        var m when m == WorkweekMask => "week",
        var m when m == WeekendMask => "end",
        _ => "custom"
    };

    /// <summary>
    /// There are only three presets, so a "custom" mask shows none of them selected.
    /// </summary>
    public IReadOnlyList<SchedPresetViewModel> SchedPresets
    {
        get
        {
            var key = SchedPresetKey;
            return
            [
                new SchedPresetViewModel(T.ScPresetEnd, "end", key == "end"),
                new SchedPresetViewModel(T.ScPresetWeek, "week", key == "week"),
                new SchedPresetViewModel(T.ScPresetAll, "all", key == "all"),
            ];
        }
    }

    /// <summary>
    /// Off and "now" get fixed texts. Otherwise the days, times and done-action are joined from
    /// localized pieces, using the same preset key as the chips.
    /// </summary>
    public string SchedSummaryText
    {
        get
        {
            if (!_schedEnabled)
            {
                return T.ScSumOff;
            }
            if (_schedMode == "now")
            {
                return T.ScSumNow;
            }
            var days = SchedPresetKey switch { "all" => T.ScPresetAll, "week" => T.ScPresetWeek, "end" => T.ScPresetEnd, _ => T.ScPresetCustom };
            var after = _schedWhenDone switch { "sleep" => T.ScSleep, "shutdown" => T.ScShutdown, _ => T.ScNothing };
            return $"{T.ScSumA} {days} {T.ScSumStart} {SchedStartStr} {T.ScSumTo} {SchedStopStr}. {T.ScSumThen}: {after}.";
        }
    }

    /// <summary>
    /// Commands are created on first read and cached in their backing fields.
    /// </summary>
    public RelayCommand ToggleSchedulerOnCommand => _toggleSchedulerOnCommand ??= new RelayCommand(_ =>
    {
        EnsureSchedulerViewState();
        _schedEnabled = !_schedEnabled;
        PersistSchedulerViewState();
        RaiseSchedulerViewState();
        _ = ApplySchedulerTasksAsync();
    });

    public RelayCommand SetSchedModeCommand => _setSchedModeCommand ??= new RelayCommand(p =>
    {
        EnsureSchedulerViewState();
        // Any parameter other than the string "now", including null, selects "schedule".
        _schedMode = p is string m && m == "now" ? "now" : "schedule";
        PersistSchedulerViewState();
        RaiseSchedulerViewState();
        _ = ApplySchedulerTasksAsync();
    });

    public RelayCommand BumpSchedTimeCommand => _bumpSchedTimeCommand ??= new RelayCommand(p =>
    {
        EnsureSchedulerViewState();
        switch (p as string)
        {
            case "start+":
                // Adding 1440 before the modulo keeps the result non-negative and wraps across
                // midnight: 0 − 30 + 1440 = 1410 (23:30), and 1410 + 30 + 1440 = 2880, and 2880 %
                // 1440 = 0.
                _schedStartMin = (_schedStartMin + 30 + 1440) % 1440;
                break;
            case "start-":
                _schedStartMin = (_schedStartMin - 30 + 1440) % 1440;
                break;
            case "stop+":
                _schedStopMin = (_schedStopMin + 30 + 1440) % 1440;
                break;
            case "stop-":
                _schedStopMin = (_schedStopMin - 30 + 1440) % 1440;
                break;
            // An unknown parameter returns before anything is persisted or applied.
            default:
                return;
        }

        PersistSchedulerViewState();
        RaiseSchedulerViewState();
        _ = ApplySchedulerTasksAsync();
    });

    public RelayCommand ToggleSchedDayCommand => _toggleSchedDayCommand ??= new RelayCommand(p =>
    {
        EnsureSchedulerViewState();
        if (p is not SchedDayChipViewModel chip)
        {
            return;
        }

        // XOR toggles the chip's bit. A change that would leave no day set is ignored, so mask 1
        // with bit 0 toggled stays 1.
        var next = _schedDaysMask ^ (1 << chip.Bit);
        if ((next & 0x7F) == 0)
        {
            return;
        }

        _schedDaysMask = next & 0x7F;
        PersistSchedulerViewState();
        RaiseSchedulerViewState();
        _ = ApplySchedulerTasksAsync();
    });

    public RelayCommand SetSchedPresetCommand => _setSchedPresetCommand ??= new RelayCommand(p =>
    {
        EnsureSchedulerViewState();
        // An unknown preset keeps the current mask, but the settings are still persisted and
        // applied.
        _schedDaysMask = p as string switch
        {
            "all" => 127,
            "week" => WorkweekMask,
            "end" => WeekendMask,
            _ => _schedDaysMask
        };
        PersistSchedulerViewState();
        RaiseSchedulerViewState();
        _ = ApplySchedulerTasksAsync();
    });

    public RelayCommand SetWhenDoneCommand => _setWhenDoneCommand ??= new RelayCommand(p =>
    {
        EnsureSchedulerViewState();
        // The done-action is carried out locally, not by daemon tasks, so no
        // ApplySchedulerTasksAsync is needed. It is armed only when work is pending at the moment
        // of choosing, and arming here takes the stopped-download baseline as
        // MaybeRunQueueDoneAction does.
        _schedWhenDone = p is string w && w is "sleep" or "shutdown" ? w : "nothing";
        // The baseline is taken only when not already armed, so choosing again while armed keeps
        // the earlier count.
        if (!_queueDoneArmed) _queueDonePausedAtArm = StoppedCount;
        _queueDoneArmed = ActiveCount > 0 || QueuedCount > 0;
        PersistSchedulerViewState();
        RaiseSchedulerViewState();
    });

    /// <summary>Unix ms of the instance's next occurrence after `now` — never
    /// in the past, so an enablement doesn't re-run a time already gone by.</summary>
    private static long NextOccurrenceUnixMs(int minutes)
    {
        var now = DateTime.Now;
        var at = now.Date + TimeSpan.FromMinutes(minutes);
        if (at <= now)
        {
            at = at.AddDays(1);
        }
        // DateTime.Now has local kind, so the offset uses the local zone before converting to Unix
        // milliseconds.
        return new DateTimeOffset(at).ToUnixTimeMilliseconds();
    }

    /// <summary>One apply at a time: each lists the tasks only after the previous one has
    /// changed them.</summary>
    private readonly SemaphoreSlim _schedApplyGate = new(1, 1);

    /// <summary>Keeps the two managed daily tasks (start and stop) in step with
    /// the settings, and removes them when the scheduler is off or set to
    /// start now.</summary>
    public async Task ApplySchedulerTasksAsync()
    {
        if (IsDemoMode)
        {
            return;
        }
        await _schedApplyGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var all = await _client.ListSchedulerTasksAsync().ConfigureAwait(false);
            var existing = all.Where(t => t.Name is UiStartTaskName or UiStopTaskName).ToList();

            // Off, or "now" mode, leaves no managed tasks: each one found is deleted.
            if (!_schedEnabled || _schedMode != "schedule")
            {
                foreach (var task in existing)
                {
                    await _client.DeleteSchedulerTaskAsync(task.Id).ConfigureAwait(false);
                }
                _uiLog.Log($"scheduler_view_applied enabled={_schedEnabled} mode={_schedMode}");
                return;
            }

            // Takes the local offset at this moment in minutes, e.g. +03:30 gives 210, and passes
            // it with each created task.
            var utcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            // The start time creates a "start_queue" task and the stop time a "pause_active" task.
            await SyncTaskAsync(existing, UiStartTaskName, "start_queue", _schedStartMin, utcOffsetMinutes).ConfigureAwait(false);
            await SyncTaskAsync(existing, UiStopTaskName, "pause_active", _schedStopMin, utcOffsetMinutes).ConfigureAwait(false);
            _uiLog.Log($"scheduler_view_applied enabled={_schedEnabled} mode={_schedMode}");
        }
        catch (DaemonUnavailableException e)
        {
            _dispatch(() => SetActionError(_ => e.Message));
        }
        catch (DaemonErrorException e)
        {
            _dispatch(() => SetActionError(t => t.FileOpMessage(e.Message)));
        }
        finally
        {
            _schedApplyGate.Release();
        }
    }

    /// <summary>One managed task per name. Keeps an existing task when it
    /// already matches and recreates it otherwise.</summary>
    private async Task SyncTaskAsync(
        IReadOnlyList<SchedulerTaskDto> existing, string name, string action, int minutes,
        int utcOffsetMinutes)
    {
        // Only the first task with the name is compared or replaced.
        var match = existing.FirstOrDefault(t => t.Name == name);
        if (match is not null && MatchesSchedule(match, minutes))
        {
            return;
        }
        if (match is not null)
        {
            await _client.DeleteSchedulerTaskAsync(match.Id).ConfigureAwait(false);
        }
        // Delete happens before create, so the name never has two versions at once. The new task
        // takes the current day mask and the next future occurrence.
        await _client.CreateSchedulerTaskExtAsync(
                name, action, NextOccurrenceUnixMs(minutes), _schedDaysMask, utcOffsetMinutes)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the enabled flag, the daily repeat and the day mask, then only the local time of
    /// day of RunAt. The date and the stored offset are ignored, so a task at local 22:30 matches
    /// minutes 1350 on any date.
    /// </summary>
    private bool MatchesSchedule(SchedulerTaskDto task, int minutes)
    {
        if (!task.Enabled || !task.RepeatDaily || (task.DaysMask & 0x7F) != _schedDaysMask)
        {
            return false;
        }
        var local = DateTimeOffset.FromUnixTimeMilliseconds(task.RunAt).ToLocalTime();
        return local.Hour * 60 + local.Minute == minutes;
    }

    /// <summary>
    /// Clamped to 1..8 both ways: setting 12 stores 8, and reading a stored 0 gives 1. Setting the
    /// current value does nothing, and demo mode changes only the local setting.
    /// </summary>
    public int SchedConcurrent
    {
        get => (int)Math.Clamp(Settings.MaxConcurrentDownloads, 1u, 8u);
        set
        {
            var clamped = (uint)Math.Clamp(value, 1, 8);
            if (clamped == Settings.MaxConcurrentDownloads)
            {
                return;
            }
            Settings.MaxConcurrentDownloads = clamped;
            Raise(nameof(SchedConcurrent));
            Raise(nameof(SchedConcurrentStr));
            if (!IsDemoMode)
            {
                _ = GuardAsync(() => _client.SetMaxConcurrentDownloadsAsync(clamped));
            }
        }
    }

    /// <summary>Locale digits — the slider's readout follows the UI language.</summary>
    public string SchedConcurrentStr => UiCulture.Digits(SchedConcurrent.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Derived from Settings.QueueSuspended. The toggle command below sends suspend or resume to
    /// the daemon and does not change that setting itself.
    /// </summary>
    public bool SchedQueueRunning => !Settings.QueueSuspended;

    public string SchedQueueRunLabel => SchedQueueRunning ? T.ScStopNow : T.ScStartNow;

    public string SchedQueueStateLabel => SchedQueueRunning ? T.ScRunning : T.ScIdle;

    public RelayCommand SchedToggleQueueRunCommand => _schedToggleQueueRunCommand ??= RelayCommand.FromAsync(async _ =>
    {
        if (SchedQueueRunning)
        {
            await GuardAsync(() => _client.SuspendQueueAsync()).ConfigureAwait(false);
        }
        else
        {
            await GuardAsync(() => _client.ResumeQueueAsync()).ConfigureAwait(false);
        }
    });

    /// <summary>Swaps the row with its neighbour in the given direction and
    /// renumbers priorities from the top of the list.</summary>
    public async Task MoveQueueRowAsync(SchedulerQueueRowViewModel row, int direction)
    {
        var order = SchedulerQueueRows.Select(r => r.Row).ToList();
        var index = order.FindIndex(r => r.Id == row.Row.Id);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= order.Count)
        {
            return;
        }
        (order[index], order[target]) = (order[target], order[index]);
        for (var i = 0; i < order.Count; i++)
        {
            var want = Math.Max(1, Math.Min(100, order.Count - i));
            if (order[i].Priority != want)
            {
                var id = order[i].Id;
                order[i].Priority = want;
                if (!IsDemoMode)
                {
                    // Resumes on the UI thread: the next row's Priority change notifies bound
                    // controls.
                    await GuardAsync(() => _client.SetDownloadPriorityAsync(id, want));
                }
            }
        }
        // Raised once after all rows are updated, so the list is refreshed for the final order.
        Raise(nameof(SchedulerQueueRows));
    }

    public RelayCommand SchedQueueUpCommand => _schedQueueUpCommand ??= RelayCommand.FromAsync(async p =>
    {
        if (p is SchedulerQueueRowViewModel row)
        {
            await MoveQueueRowAsync(row, -1).ConfigureAwait(false);
        }
    });

    public RelayCommand SchedQueueDownCommand => _schedQueueDownCommand ??= RelayCommand.FromAsync(async p =>
    {
        if (p is SchedulerQueueRowViewModel row)
        {
            await MoveQueueRowAsync(row, 1).ConfigureAwait(false);
        }
    });

    /// <summary>
    /// Rows marked DropPauses are paused on the daemon (skipped in demo mode). Other rows go to
    /// BeginRemove via _dispatch with fromQueue set.
    /// </summary>
    public RelayCommand SchedQueueDropCommand => _schedQueueDropCommand ??= RelayCommand.FromAsync(async p =>
    {
        if (p is not SchedulerQueueRowViewModel row)
        {
            return;
        }
        if (row.DropPauses)
        {
            if (!IsDemoMode)
            {
                await GuardAsync(() => _client.PauseDownloadAsync(row.Row.Id)).ConfigureAwait(false);
            }
            return;
        }
        _dispatch(() => BeginRemove(row.Row, fromQueue: true));
    });

    /// <summary>Runs the chosen sleep or shutdown action when the queue finishes.</summary>
    public IQueueDoneAction QueueDoneAction { get; set; } = new NullQueueDoneAction();

    /// <summary>Downloads that are paused or were interrupted by the daemon.</summary>
    private int StoppedCount => Downloads.Count(d =>
        d.Status == "paused" ||
        (d.Status == "failed" && (d.ErrorCode == "DAEMON_INTERRUPTED" || d.FailureCategory == "daemon_interrupted")));

    /// <summary>Test seam: lets host tests force a platform's rules.</summary>
    public bool? LinuxRulesForTests { get; set; }

    /// <summary>Runs the chosen done-action once the queue drains after having
    /// been active. On Linux the action is skipped while an update is pending
    /// or when more downloads were stopped than at the time it was armed.</summary>
    private void MaybeRunQueueDoneAction()
    {
        var linux = LinuxRulesForTests ?? OperatingSystem.IsLinux();
        if (linux)
        {
            // On Linux the saved settings are loaded into the fields before _schedWhenDone is read
            // below.
            EnsureSchedulerViewState();
        }
        if (ActiveCount > 0 || QueuedCount > 0)
        {
            if (linux && !_queueDoneArmed)
            {
                _queueDonePausedAtArm = StoppedCount;
            }
            _queueDoneArmed = true;
            return;
        }
        // Draining without having been armed, with "nothing" chosen, or in demo mode only disarms.
        if (!_queueDoneArmed || _schedWhenDone == "nothing" || IsDemoMode)
        {
            _queueDoneArmed = false;
            return;
        }
        if (linux && (DaemonAutoStart.SuspendedForUpdate || _installLaunched
                      || LinuxUpdateApplier.InstallInProgress || StoppedCount > _queueDonePausedAtArm))
        {
            _queueDoneArmed = false;
            _uiLog.Log("scheduler_queue_done_action_skipped_stopped");
            return;
        }
        _queueDoneArmed = false;
        _uiLog.Log("scheduler_queue_done_action " + _schedWhenDone);
        _notifications.ShowInfo(T.ScWhenDone, _schedWhenDone == "sleep" ? T.ScSleep : T.ScShutdown);
        // The notification is shown before the action runs.
        QueueDoneAction.Run(_schedWhenDone);
    }

    /// <summary>
    /// Rejects invalid URLs, and sends playlist links to the playlist dialog unless the URL equals
    /// _suppressPlaylistRouting. Otherwise it adds the URL and confirms the returned capture, then
    /// starts the download only when confirming with queue-only off.
    /// </summary>
    private async Task SubmitAddUrlAsync(bool confirm)
    {
        var url = AddUrlText.Trim();
        if (!UrlValidation.IsDownloadableUrl(url))
        {
            _uiLog.Log("addurl_rejected_invalid_url");
            return;
        }
        // Playlist pages open the playlist dialog instead of a capture.
        if (!IsDemoMode && url != _suppressPlaylistRouting
            && PlaylistUrl.Classify(url) == PlaylistLinkKind.Playlist)
        {
            OpenPlaylistDialog(url);
            return;
        }
        // Set inside the guarded call and read afterwards to decide whether to ask for a progress
        // window.
        ulong? startedDownloadId = null;
        await GuardAsync(async () =>
        {
            var result = await _client.AddUrlAsync(url).ConfigureAwait(false);
            if (result.TryGetProperty("capture_id", out var idElement) &&
                idElement.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                // Queue-only confirms the capture paused; start-now confirms it
                // and then starts it explicitly.
                var startNow = confirm && !AddUrlQueueOnly;
                var confirmed = await _client.ConfirmDownloadAsync(
                    idElement.GetUInt64(),
                    queuesOnly: !startNow,
                    categoryKey: AddUrlCatKey).ConfigureAwait(false);
                if (startNow
                    && confirmed.TryGetProperty("download_id", out var downloadIdElement)
                    && downloadIdElement.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    var downloadId = downloadIdElement.GetUInt64();
                    try
                    {
                        await _client.StartDownloadNowAsync(downloadId).ConfigureAwait(false);
                    }
                    catch (DaemonErrorException)
                    {
                        _uiLog.Log("addurl_start_already_running");
                    }
                    startedDownloadId = downloadId;
                }
            }
        }).ConfigureAwait(false);
        // The modal closes only when no action error is set, so a failed add keeps the dialog
        // open.
        _dispatch(() =>
        {
            if (!HasActionError)
            {
                ActiveModal = null;
                IsStandaloneAddUrlVisible = false;
                if (startedDownloadId is { } downloadId)
                {
                    _uiLog.Log("addurl_progress_window_requested");
                    ProgressWindowRequested?.Invoke(downloadId);
                }
            }
        });
    }

    /// <summary>
    /// Works on a snapshot of completed rows. Only rows the daemon removed leave the local list,
    /// and an unavailable daemon stops the loop, keeping the rest.
    /// </summary>
    private async Task RemoveCompletedAsync()
    {
        if (IsDemoMode)
        {
            SetActionError(t => t.DemoActionNote);
            return;
        }

        var done = _store.Downloads.Where(r => r.IsCompleted).ToList();
        var removed = new List<DownloadItemViewModel>();
        foreach (var row in done)
        {
            try
            {
                await _client.RemoveDownloadAsync(row.Id, false, "none").ConfigureAwait(false);
                removed.Add(row);
            }
            catch (DaemonErrorException)
            {
                // Per-row failure — keep the row, keep clearing the rest.
            }
            catch (DaemonUnavailableException)
            {
                break;
            }
        }

        // Local removals and RefreshDerivedState run through _dispatch once, after all daemon
        // calls.
        _dispatch(() =>
        {
            foreach (var row in removed)
            {
                _store.Downloads.Remove(row);
            }
            RefreshDerivedState();
        });
    }

    /// <summary>
    /// Does nothing when no capture is active.
    /// </summary>
    private Task ConfirmCaptureAsync()
    {
        var capture = _store.ActiveCapture;
        if (capture is null)
        {
            return Task.CompletedTask;
        }
        return GuardAsync(() => _client.ConfirmDownloadAsync(capture.Id));
    }

    /// <summary>
    /// Does nothing when no capture is active; otherwise cancels the active capture on the daemon.
    /// </summary>
    private Task DismissCaptureAsync()
    {
        var capture = _store.ActiveCapture;
        if (capture is null)
        {
            return Task.CompletedTask;
        }
        return GuardAsync(() => _client.CancelCaptureAsync(capture.Id));
    }
}
