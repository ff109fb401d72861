/*
 * Runs view-model commands against a started engine and then checks the engine's own state. The
 * tests cover a category correction with its site rule, the command run when the queue is done,
 * and scheduler tasks being created, toggled, deleted and adjusted. In the queue-done test a
 * recorder replaces the action, so no system command is actually run.
 */
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>Category corrections, the scheduler's tasks and the queue-done action against the engine stand-in.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class CategoryAndSchedulerTests : EngineViewModelTests
{
    /// <summary>Stands where App puts LinuxQueueDoneAction: keeps the command it would run.</summary>
    private sealed class RecordingQueueDoneAction : IQueueDoneAction
    {
        /// <summary>
        /// Stays null until Run is called. After that it holds the executable and arguments
        /// LinuxQueueDoneAction maps the kind to.
        /// </summary>
        public (string Exe, string[] Args)? Command { get; private set; }
        public void Run(string kind) => Command = LinuxQueueDoneAction.CommandFor(kind);
    }

    [AvaloniaFact]
    public async Task Category_correction_and_its_accepted_site_rule_reach_the_engine()
    {
        await AddAsync(hold: true);
        var (vm, row) = await ConnectAsync();

        vm.ChangeCategoryCommand.Execute(row);
        Assert.Equal("categorycorrect", vm.ActiveModal);
        // Choosing book files the download under documents with the reason user_choice, and then
        // asks about a rule for its site.
        vm.ApplyCorrectionCommand.Execute("book");
        await Until(() => vm.ActiveModal == "siteruleask");
        vm.SiteRuleYesCommand.Execute(null);

        await Until(() => vm.ActiveModal == null);
        var client = _daemon.Client();
        var download = (await client.GetAppSnapshotAsync()).Downloads[0];
        Assert.Equal(("documents", "user_choice"), (download.Category, download.CategoryReason));
        // The accepted rule is keyed by the host in the file server's URL.
        Assert.Equal([new SiteRuleDto("127.0.0.1", "documents")], (await client.GetLearningAsync()).Rules);
    }

    [AvaloniaFact]
    public async Task Sleep_chosen_for_when_the_queue_is_done_leads_to_systemctl_suspend_once_the_download_completes()
    {
        await AddAsync(hold: true);
        var (vm, row) = await ConnectAsync();
        var action = new RecordingQueueDoneAction();
        vm.QueueDoneAction = action;

        vm.SetWhenDoneCommand.Execute("sleep");
        vm.ResumeSelectedCommand.Execute(row);
        await Until(() => vm.ActiveCount == 1);
        // No command runs while the download is still active.
        Assert.Null(action.Command);
        // Turning Slow off lets the download finish, which leaves the queue empty.
        _server.Slow = false;

        await Until(() => action.Command is not null);
        // Joining the executable and its arguments with spaces gives the full command for sleep.
        Assert.Equal("systemctl suspend", $"{action.Command!.Value.Exe} {string.Join(' ', action.Command.Value.Args)}");
        Assert.Equal("completed", row.Status);
    }

    [AvaloniaFact]
    public async Task Start_queue_task_is_created_switched_off_and_deleted_in_the_engine()
    {
        var vm = await StartedAsync();

        vm.CreateStartQueueTaskCommand.Execute(null);
        await Until(() => vm.SchedulerTasks.Count == 1);
        // The new task starts enabled and repeats daily.
        await UntilEngine(s => s.SchedulerTasks is [{ Action: "start_queue", Enabled: true, RepeatDaily: true }]);

        vm.ToggleTaskCommand.Execute(vm.SchedulerTasks[0]);
        await UntilEngine(s => s.SchedulerTasks is [{ Enabled: false }]);
        await Until(() => !vm.SchedulerTasks[0].Enabled);

        vm.DeleteTaskCommand.Execute(vm.SchedulerTasks[0]);
        await UntilEngine(s => s.SchedulerTasks.Count == 0);
        await Until(() => vm.HasNoTasks);
    }

    [AvaloniaFact]
    public async Task Quick_schedule_edits_leave_one_start_and_one_stop_task_in_the_engine()
    {
        var vm = await StartedAsync();

        // Two start bumps and one stop bump still leave exactly one task for each action after
        // applying.
        vm.BumpSchedTimeCommand.Execute("start+");
        vm.BumpSchedTimeCommand.Execute("start+");
        vm.BumpSchedTimeCommand.Execute("stop-");
        await vm.ApplySchedulerTasksAsync();

        var tasks = (await _daemon.Client().GetAppSnapshotAsync()).SchedulerTasks;
        // The actions are sorted so the check does not depend on the order of the engine's task
        // list.
        Assert.Equal(["pause_active", "start_queue"], tasks.Select(t => t.Action).Order());
    }
}
