/*
 * Tests the scheduler controls of the main window view model: day presets per locale, the rule
 * against switching off the last day, and time entry and bumping. Every change is read back from
 * an in-memory settings store that the view model saves into.
 */
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>The view model sets UiCulture.Lang and reads the running application's theme, so these
/// run in the non-parallel collection on the headless UI thread.</summary>
[Collection(UiCultureCollection.Name)]
public class SchedulerRulesTests
{
    /// <summary>
    /// Holds the last saved settings in memory; Load returns whatever Save stored most recently.
    /// </summary>
    internal sealed class MemorySettings(UiSettings initial) : IUiSettingsStore
    {
        public UiSettings Saved { get; private set; } = initial;
        public UiSettings Load() => Saved;
        public void Save(UiSettings settings) => Saved = settings;
    }

    private static (MainWindowViewModel Vm, MemorySettings Settings) Create(string language)
    {
        var settings = new MemorySettings(UiSettings.Default with { Language = language });
        // The dispatch delegates run their action inline, so each command's effect is visible as
        // soon as Execute returns.
        var vm = new MainWindowViewModel(new DaemonClient(), new AppStateStore(a => a()), false, a => a(), settings,
            null, null, new NullUiLogService(), null, null, null, null, null, null, null, null);
        // Demo mode keeps the scheduler away from any daemon: the rules stay local.
        vm.StartDemo();
        return (vm, settings);
    }

    /// <summary>
    /// The masks decompose as follows. In "en", 31 is bits 0–4 and 96 is bits 5–6. In "fa", 103 is
    /// bits 0, 1, 2, 5 and 6, and 24 is bits 3–4; the first chip there shows bit 5.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("en", 0, 31, 96)]
    [InlineData("fa", 5, 103, 24)]
    public void Day_presets_follow_the_locale_week(string language, int firstChipBit, int workweek, int weekend)
    {
        var (vm, settings) = Create(language);
        Assert.Equal(firstChipBit, vm.SchedDays[0].Bit);

        vm.SetSchedPresetCommand.Execute("week");
        Assert.Equal(workweek, settings.Saved.SchedulerDaysMask);
        Assert.Equal("week", vm.SchedPresetKey);
        vm.SetSchedPresetCommand.Execute("end");
        Assert.Equal(weekend, settings.Saved.SchedulerDaysMask);
    }

    [AvaloniaFact]
    public void The_last_day_cannot_be_switched_off()
    {
        var (vm, settings) = Create("en");
        vm.SetSchedPresetCommand.Execute("end");
        var on = vm.SchedDays.Where(c => c.IsOn).ToList();

        // Switching off one of the two weekend days leaves only the other bit set and marks the
        // preset "custom".
        vm.ToggleSchedDayCommand.Execute(on[0]);
        Assert.Equal(1 << on[1].Bit, settings.Saved.SchedulerDaysMask);
        Assert.Equal("custom", vm.SchedPresetKey);

        // Toggling the only remaining day is refused, so the mask is unchanged.
        vm.ToggleSchedDayCommand.Execute(vm.SchedDays.Single(c => c.IsOn));
        Assert.Equal(1 << on[1].Bit, settings.Saved.SchedulerDaysMask);
    }

    [AvaloniaFact]
    public void Time_bumps_wrap_around_midnight_and_only_valid_typed_times_stick()
    {
        var (vm, settings) = Create("en");
        vm.SchedStartText = "23:45";
        // 23:45 plus one step becomes 00:15, which is a 30-minute step wrapping past midnight.
        vm.BumpSchedTimeCommand.Execute("start+");
        Assert.Equal(15, settings.Saved.SchedulerStartMinutes);

        vm.SchedStopText = "0:10";
        // 0:10 minus 30 minutes wraps back to 23:40, which is 1,420 minutes.
        vm.BumpSchedTimeCommand.Execute("stop-");
        Assert.Equal(23 * 60 + 40, settings.Saved.SchedulerStopMinutes);

        // "24:00" is rejected, so the saved start stays at 15.
        vm.SchedStartText = "24:00";
        Assert.Equal(15, settings.Saved.SchedulerStartMinutes);
        // Arabic-Indic digits with a dot separator parse as 7:30, giving 450 minutes. A lone
        // Persian digit on the next line is read as whole hours.
        Assert.Equal(7 * 60 + 30, MainWindowViewModel.ParseClock("٧.٣٠"));
        Assert.Equal(7 * 60, MainWindowViewModel.ParseClock("۷"));
        Assert.Null(MainWindowViewModel.ParseClock("-1"));
    }
}
