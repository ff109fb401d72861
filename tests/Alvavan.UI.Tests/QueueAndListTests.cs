/*
 * Drives the main window view model against a running engine under Avalonia's headless platform,
 * using the base class's helpers to add downloads, connect and poll. Each test acts through a
 * command, a row click or simulated mouse input. It then waits on either the view model or the
 * engine's own state, because effects arrive asynchronously.
 */
using Alvavan.UI.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>The tray menu, the whole queue, selection and search in the list, font size and demo mode.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class QueueAndListTests : EngineViewModelTests
{
    [AvaloniaFact]
    public async Task Stop_and_start_queue_commands_suspend_and_resume_the_engines_queue()
    {
        // The test waits until the suspend command is enabled before executing it.
        var vm = await StartedAsync(vm => vm.SuspendQueueCommand.CanExecute(null));

        vm.SuspendQueueCommand.Execute(null);
        await UntilEngine(s => s.Settings.QueueSuspended);
        // Resume becomes executable only once the suspended state has come back, so the test waits
        // for it before executing.
        await Until(() => vm.ResumeQueueCommand.CanExecute(null));
        vm.ResumeQueueCommand.Execute(null);
        await UntilEngine(s => !s.Settings.QueueSuspended);
    }

    [AvaloniaFact]
    public async Task Tray_menu_resume_all_resumes_the_engines_paused_download_and_closes_the_menu()
    {
        await AddAsync(hold: true);
        var (vm, _) = await ConnectAsync();
        // The tray menu App opens on a right click; ShowAt adds only its placement and Windows hooks.
        var menu = new TrayMenuWindow { DataContext = vm };
        var closed = false;
        menu.Closed += (_, _) => closed = true;
        menu.Show();
        // The button is found by its visible text in the current UI language. Single fails the
        // test if no button or more than one carries it.
        var item = menu.GetVisualDescendants().OfType<Button>()
            .Single(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == vm.T.MResumeAll));
        // A click on a disabled button would do nothing, so the test waits for the command to be
        // enabled first.
        await Until(() => item.IsEffectivelyEnabled);

        // The point (4, 4) inside the button is mapped into window coordinates. The press and
        // release then travel the real pointer path, which also triggers the menu's closing.
        var at = item.TranslatePoint(new Point(4, 4), menu)!.Value;
        menu.MouseDown(at, MouseButton.Left);
        menu.MouseUp(at, MouseButton.Left);
        await UntilEngine(s => s.Downloads[0].Status == "downloading");
        await Until(() => closed);
    }

    [AvaloniaFact]
    public async Task Bulk_cancel_cancels_both_selected_downloads_in_the_engine()
    {
        await AddAsync(hold: true);
        await AddAsync(hold: true);
        var vm = await StartedAsync(vm => vm.Downloads.Count == 2);

        // Toggling every row selects both downloads.
        foreach (var row in vm.Downloads.ToList()) vm.ToggleRowSelectionCommand.Execute(row);
        Assert.Equal(2, vm.SelectedCount);
        vm.BulkCancelCommand.Execute(null);

        // Cancelled downloads stay in the engine's list, so the count remains 2 while both
        // statuses turn to "cancelled".
        await UntilEngine(s => s.Downloads.Count == 2 && s.Downloads.All(d => d.Status == "cancelled"));
    }

    [AvaloniaFact]
    public async Task Ctrl_click_unselecting_the_selected_row_moves_the_selection_to_what_is_left()
    {
        await AddAsync(hold: true);
        await AddAsync(hold: true);
        var vm = await StartedAsync(vm => vm.Downloads.Count == 2);
        var (a, b) = (vm.Downloads[0], vm.Downloads[1]);

        // Trace: a plain click selects a, and the first ctrl-click adds b. The second ctrl-click
        // drops b, and Selected falls back to a.
        vm.HandleRowClick(a, ctrl: false, shift: false);
        vm.HandleRowClick(b, ctrl: true, shift: false);
        vm.HandleRowClick(b, ctrl: true, shift: false);
        Assert.Same(a, vm.Selected);
        // Ctrl-clicking the last selected row leaves nothing selected, which also disables Remove.
        vm.HandleRowClick(a, ctrl: true, shift: false);
        Assert.False(vm.HasSelection);
        Assert.False(vm.RemoveSelectedCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Search_by_a_word_of_the_link_shows_only_the_download_the_engine_finds()
    {
        await AddAsync(hold: true);
        // The second download's URL swaps the served file name for a path containing "papers".
        await AddAsync(hold: true, _server.Url.Replace("data.bin", "papers/notes.bin"));
        var vm = await StartedAsync(vm => vm.VisibleDownloads.Count == 2);

        // No file name holds the word: only the engine's smart search, after the debounce, finds it.
        vm.SearchQuery = "papers";
        // The search is debounced and answered by the engine, so the test polls for the filtered
        // list.
        await Until(() => vm.VisibleDownloads.Count == 1);
        Assert.Equal("notes.bin", vm.VisibleDownloads[0].Filename);
    }

    [AvaloniaFact]
    public void Font_size_choice_scales_the_window_and_is_kept_for_the_next_start()
    {
        var vm = NewViewModel();
        Assert.Equal(1.0, vm.FontScaleFactor);

        // The "large" key maps to a scale of 1.1.
        vm.SetFontScaleCommand.Execute("large");

        Assert.Equal(1.1, vm.FontScaleFactor);
        // A fresh view model reads the saved choice back, showing it was persisted.
        Assert.Equal(1.1, NewViewModel().FontScaleFactor);
    }

    [AvaloniaFact]
    public async Task Demo_mode_lists_the_demo_downloads_and_daemon_actions_answer_with_the_demo_note()
    {
        var vm = NewViewModel();
        vm.StartDemo();
        // The downloading demo rows also get their speeds.
        await Until(() => vm.VisibleDownloads.Count == 6 && vm.VisibleDownloads.Any(r => r.SpeedBps > 0));
        // Both name lists are sorted, so the comparison does not depend on row order.
        Assert.Equal(DemoData.CreateSnapshot().Downloads.Select(d => d.Filename).Order(),
            vm.VisibleDownloads.Select(r => r.Filename).Order());

        vm.PauseAllCommand.Execute(null);
        // In demo mode, daemon actions do not reach an engine; they set ActionError to the demo
        // note instead.
        Assert.Equal(vm.T.DemoActionNote, vm.ActionError);
    }
}
